// Stand-in for SQL Server, which does not run on these machines and which no registry serves. It
// listens on 127.0.0.1 and speaks enough TDS 7.4 (no encryption) for System.Data.SqlClient: login,
// SQL batches, sp_executesql with NVARCHAR and INT parameters, result sets, row counts and errors.
// Each database is one SQLite file in the data folder; SqlSession.cs does the SQL work.
// Start: dotnet run --project stubs/SqlServer -- <port> <data folder> [<seed.sql>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var instance = new Instance(args[1]);
            if (args.Length > 2)
            {
                // The seed's statements, split on ';', run as sa.
                var session = new SqlSession(instance, "sa", "master");
                foreach (string statement in File.ReadAllText(args[2]).Split(';').Where(x => x.Trim().Length > 0))
                {
                    session.Execute(statement, null);
                }
            }

            using (var listener = new TdsListener(instance, int.Parse(args[0])))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1," + listener.Port + ", data in " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public class TdsListener : IDisposable
    {
        private const int PacketSize = 4096;
        /// <summary>
        /// SQL_Latin1_General_CP1_CI_AS.
        /// </summary>
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Instance instance;
        private readonly TcpListener listener;

        /// <summary>
        /// Port 0 takes a free port; Port tells which.
        /// </summary>
        public TdsListener(Instance instance, int port)
        {
            this.instance = instance;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Dispose()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                SqlSession session = null;
                try
                {
                    while (true)
                    {
                        byte[] header = new byte[8];
                        var message = new MemoryStream();
                        stream.ReadExactly(header);
                        byte type = header[0];
                        // A pooled connection opened again asks for a reset in its first packet.
                        bool reset = (header[1] & 0x18) != 0;
                        while (true)
                        {
                            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                            stream.ReadExactly(body);
                            message.Write(body);
                            if ((header[1] & 0x01) != 0)
                            {
                                break;
                            }
                            stream.ReadExactly(header);
                        }

                        byte[] data = message.ToArray();
                        var tokens = new TokenWriter();
                        if (type == 0x12)
                        {
                            Send(stream, PreLoginResponse());
                            continue;
                        }
                        if (type == 0x10)
                        {
                            session = Login(data, tokens);
                        }
                        else if (type == 0x06)
                        {
                            // An attention is answered at once and cancels nothing, as each
                            // request here has run to its end before the next packet is read; SQL
                            // Server stops the batch that is running.
                            tokens.Done(0xFD, 0x20, -1);
                        }
                        else if (session != null && (type == 0x01 || type == 0x03))
                        {
                            if (reset)
                            {
                                session.Reset();
                            }
                            Run(session, type == 0x03, data, tokens);
                        }
                        else
                        {
                            // Any other packet type, or a request before a successful login,
                            // closes the connection without an answer, whereas SQL Server also
                            // serves transaction-manager and bulk-load requests.
                            return;
                        }
                        Send(stream, tokens.ToArray());
                        if (session == null)
                        {
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // The client went away or sent what this stand-in does not read: only this
                    // connection ends.
                }
            }
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        /// <summary>
        /// VERSION 16.0, ENCRYPTION not supported, INSTOPT and MARS off.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            return new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 };
        }

        private SqlSession Login(byte[] data, TokenWriter tokens)
        {
            // The password in the login packet is never read, so any login name with any password
            // is accepted, unlike SQL Server, which fails a wrong one with error 18456.
            string user = ReadLoginString(data, 40);
            string database = ReadLoginString(data, 68);
            database = database.Length == 0 ? "master" : database;
            SqlSession session;
            try
            {
                session = new SqlSession(instance, user, database);
            }
            catch (SqlError)
            {
                tokens.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                tokens.Done(0xFD, 0x02, -1);
                return null;
            }

            tokens.EnvChange(1, session.Database, "master");
            tokens.EnvChange(7, new[] { (byte)Collation.Length }.Concat(Collation).ToArray(), new byte[] { 0 });
            // The packet size is fixed at 4096 whatever the client asked for, where SQL Server
            // takes the client's requested size within its limits.
            tokens.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            tokens.LoginAck();
            tokens.Done(0xFD, 0, -1);
            return session;
        }

        /// <summary>
        /// LOGIN7 names each string by its offset and its length in characters.
        /// </summary>
        private static string ReadLoginString(byte[] data, int at)
        {
            return Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
        }

        /// <summary>
        /// A SQL batch holds one statement; an RPC call is sp_executesql with the statement, the
        /// parameter declarations and the parameters' values.
        /// </summary>
        private static void Run(SqlSession session, bool isRpc, byte[] data, TokenWriter tokens)
        {
            var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4);
            byte done = isRpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                string sql;
                var parameters = new Dictionary<string, object>();
                if (isRpc)
                {
                    ushort nameLength = reader.ReadUInt16();
                    // A known procedure comes as its id; sp_executesql's is 10.
                    string procedure = nameLength == 0xFFFF ? "Id " + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
                    if (procedure != "Id 10" && !string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
                    }
                    reader.ReadUInt16();
                    // Values are kept by position: the first is the statement, and the second, the
                    // declarations, is never parsed, so each value keeps the type it arrived with
                    // instead of being converted to its declared type as SQL Server does.
                    var values = new List<KeyValuePair<string, object>>();
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                        reader.ReadByte();
                        values.Add(new KeyValuePair<string, object>(name, ReadValue(reader, values.Count + 1)));
                    }
                    sql = (string)values[0].Value;
                    foreach (KeyValuePair<string, object> value in values.Skip(2))
                    {
                        parameters[value.Key] = value.Value;
                    }
                }
                else
                {
                    // The whole batch goes to Execute as one statement, while SQL Server runs
                    // every statement of a batch and answers each.
                    sql = Encoding.Unicode.GetString(data, (int)reader.BaseStream.Position, data.Length - (int)reader.BaseStream.Position);
                }

                Result result = session.Execute(sql, parameters);
                if (result.Database != null)
                {
                    tokens.EnvChange(1, result.Database, "");
                }
                if (result.Columns.Count > 0)
                {
                    tokens.ResultSet(result);
                }
                tokens.Done(done, (ushort)(isRpc ? 0x01 : 0), result.Count, (ushort)(result.Columns.Count > 0 ? 0xC1 : 0xC3));
            }
            catch (SqlError error)
            {
                // Severity is 16 only for error 911 and 14 for all others, while SQL Server
                // reports errors such as 208, 207 and 2812 at severity 16.
                tokens.Error(error.Number, (byte)(error.Number == 911 ? 16 : 14), error.Message);
                tokens.Done(done, 0x02, -1);
            }
            if (isRpc)
            {
                tokens.ReturnStatus();
                tokens.Done(0xFE, 0, -1);
            }
        }

        private static object ReadValue(BinaryReader reader, int number)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadByte();
                switch (reader.ReadByte())
                {
                    case 0: return null;
                    case 1: return (long)reader.ReadByte();
                    case 2: return (long)reader.ReadInt16();
                    case 4: return (long)reader.ReadInt32();
                    default: return reader.ReadInt64();
                }
            }
            // Only integers and NVARCHAR values of up to 4000 characters are read; SqlClient sends
            // a longer string as NVARCHAR(MAX), which, like any other type, gets error 8016 here
            // though SQL Server accepts it.
            if (type == 0xE7 && reader.ReadUInt16() != 0xFFFF)
            {
                reader.ReadBytes(Collation.Length);
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            throw new SqlError(8016, "The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter " + number + ": Data type 0x" + type.ToString("X2") + " is unknown.");
        }
    }

    /// <summary>
    /// Writes the tokens of one answer.
    /// </summary>
    public class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;

        public TokenWriter()
        {
            writer = new BinaryWriter(buffer, Encoding.Unicode);
        }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }

        private static byte[] BVarChar(string value)
        {
            return new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
        }

        private void Token(byte type, byte[] body)
        {
            writer.Write(type);
            writer.Write((ushort)body.Length);
            writer.Write(body);
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            EnvChange(type, BVarChar(newValue), BVarChar(oldValue));
        }

        /// <summary>
        /// TDS 7.4, server version 16.0.2000.
        /// </summary>
        public void LoginAck()
        {
            Token(0xAD, new byte[] { 1, 0x74, 0, 0, 4 }.Concat(BVarChar("SQL Server stand-in")).Concat(new byte[] { 16, 0, 0x07, 0xD0 }).ToArray());
        }

        public void Error(int number, byte severity, string message)
        {
            var body = new MemoryStream();
            var bodyWriter = new BinaryWriter(body, Encoding.Unicode);
            bodyWriter.Write(number);
            bodyWriter.Write((byte)1);
            bodyWriter.Write(severity);
            bodyWriter.Write((ushort)message.Length);
            bodyWriter.Write(Encoding.Unicode.GetBytes(message));
            bodyWriter.Write(BVarChar("stand-in"));
            bodyWriter.Write(BVarChar(""));
            bodyWriter.Write(1);
            Token(0xAA, body.ToArray());
        }

        /// <summary>
        /// A count of -1 sends none, as for DDL. SqlClient counts no rows of a SELECT (0xC1) as
        /// affected.
        /// </summary>
        public void Done(byte token, ushort status, long count, ushort command = 0xC1)
        {
            writer.Write(token);
            writer.Write((ushort)(status | (count >= 0 ? 0x10 : 0)));
            writer.Write(command);
            writer.Write(Math.Max(count, 0));
        }

        public void ReturnStatus()
        {
            writer.Write((byte)0x79);
            writer.Write(0);
        }

        /// <summary>
        /// Each column's type follows its values: integers as INT (BIGINT where one is too large),
        /// reals as FLOAT, blobs as VARBINARY, anything else as NVARCHAR.
        /// </summary>
        public void ResultSet(Result result)
        {
            var types = new List<byte>();
            writer.Write((byte)0x81);
            writer.Write((ushort)result.Columns.Count);
            for (int i = 0; i < result.Columns.Count; i++)
            {
                List<object> values = result.Rows.Select(x => x[i]).Where(x => x != DBNull.Value).ToList();
                // Types follow the returned rows, not declared types: values 1 and 3000000000 give
                // BIGINT, 1 and 2 give INT, and a column without non-null values goes as NVARCHAR,
                // so a column's type can change between calls, unlike in SQL Server.
                byte type = values.Count == 0 ? (byte)0xE7
                    : values.All(x => x is long) ? (values.All(x => (long)x == (int)(long)x) ? (byte)4 : (byte)8)
                    : values.All(x => x is long || x is double) ? (byte)0x6D
                    : values.All(x => x is byte[]) ? (byte)0xA5 : (byte)0xE7;
                types.Add(type);
                writer.Write(0);
                writer.Write((ushort)0x0001);
                if (type == 4 || type == 8)
                {
                    writer.Write((byte)0x26);
                    writer.Write(type);
                }
                else if (type == 0x6D)
                {
                    writer.Write(type);
                    writer.Write((byte)8);
                }
                else
                {
                    writer.Write(type);
                    writer.Write((ushort)8000);
                    if (type == 0xE7)
                    {
                        writer.Write(TdsListener.Collation);
                    }
                }
                writer.Write(BVarChar(result.Columns[i]));
            }

            foreach (object[] row in result.Rows)
            {
                writer.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i];
                    byte type = types[i];
                    if (type == 0xE7 || type == 0xA5)
                    {
                        byte[] bytes = value == DBNull.Value ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        writer.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                        writer.Write(bytes ?? new byte[0]);
                    }
                    else if (value == DBNull.Value)
                    {
                        writer.Write((byte)0);
                    }
                    else if (type == 0x6D)
                    {
                        writer.Write((byte)8);
                        writer.Write(Convert.ToDouble(value));
                    }
                    else
                    {
                        writer.Write(type);
                        if (type == 4)
                        {
                            writer.Write((int)(long)value);
                        }
                        else
                        {
                            writer.Write((long)value);
                        }
                    }
                }
            }
        }
    }
}
