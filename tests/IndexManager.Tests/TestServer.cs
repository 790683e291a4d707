/*
 * Gives each test an isolated SQL Server endpoint and a temporary folder, which also serves as the
 * web-service folder, and records IndexManager's events. The constructor points WEBSERVICE_DIR at
 * the folder, starts the listener and subscribes to the static events. Dispose undoes all of this,
 * so each instance must be disposed before the next test starts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Newtonsoft.Json;
using rentaTix.EventHandler;
using SqlServerStub;
using ErrorEventArgs = rentaTix.EventHandler.ErrorEventArgs;

namespace rentaTix.Tests
{
    /// <summary>
    /// The SQL Server stand-in on a free loopback port with a fresh data folder, which is also the
    /// web-service stand-in's folder. It records the events of IndexManager while it runs.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Serves the TDS protocol and keeps its databases under Folder\data.
        /// </summary>
        private readonly TdsListener listener;

        public TestServer()
        {
            // Folder is already set at this point, because property initializers run before the
            // constructor body.
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("WEBSERVICE_DIR", Folder);
            // Port 0 lets the operating system choose a free port, which is read back through
            // listener.Port.
            listener = new TdsListener(new Instance(Path.Combine(Folder, "data")), 0);
            IndexManager.Error += OnError;
            IndexManager.Info += OnInfo;
        }

        /// <summary>
        /// A new GUID per instance keeps the data and reports of different tests apart.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "indexmanager-" + Guid.NewGuid().ToString("N"));
        public List<ErrorEventArgs> Errors { get; } = new List<ErrorEventArgs>();
        public List<InfoEventArgs> Infos { get; } = new List<InfoEventArgs>();

        private void OnError(object sender, ErrorEventArgs e)
        {
            Errors.Add(e);
        }

        private void OnInfo(object sender, InfoEventArgs e)
        {
            Infos.Add(e);
        }

        public string GetConnectionString(string user = "sa")
        {
            // Initial Catalog stays the literal [DBName]; Execute and the tests pass the real
            // database name to CreateConnection separately.
            return "Data Source=127.0.0.1," + listener.Port + ";Initial Catalog=[DBName];User ID=" + user + ";Password=geheim;Encrypt=false";
        }

        /// <summary>
        /// Runs one statement in the database; the values are its parameters @p0, @p1, …
        /// </summary>
        public void Execute(string database, string sql, params object[] values)
        {
            using (SqlConnection connection = IndexManager.CreateConnection(GetConnectionString(), database))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Values are bound in order, so values[0] becomes @p0.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Work with one Mandant and the Kundennr, WorkDef, and that Mandant's database WorkM012.
        /// </summary>
        public void CreateDatabases(string dbDirectory = "Daten\\M012")
        {
            foreach (string database in new[] { "Work", "WorkDef", "WorkM012" })
            {
                // The databases must exist before any table is created in them.
                Execute("master", "CREATE DATABASE [" + database + "]");
            }
            Execute("Work", "CREATE TABLE Mandanten (Name nvarchar(50), DBDirectory nvarchar(100))");
            Execute("Work", "INSERT INTO Mandanten (Name, DBDirectory) VALUES (@p0, @p1)", "Muster GmbH", dbDirectory);
            Execute("Work", "CREATE TABLE Werte (Variable nvarchar(50), Wert nvarchar(50))");
            // Kundennr 4711 here is the value the run reports are expected to carry.
            Execute("Work", "INSERT INTO Werte (Variable, Wert) VALUES (@p0, @p1)", "Kundennr", "4711");
            Execute("WorkDef", "CREATE TABLE Einstellungen (Name nvarchar(50), Wert nvarchar(200))");
        }

        public void WriteReferenceIndexes(params ALNOVIOWebService.GroupedIndex[] indexes)
        {
            // Overwrites the reference list that the job loads from the folder named by
            // WEBSERVICE_DIR.
            File.WriteAllText(Path.Combine(Folder, "Indexe.json"), JsonConvert.SerializeObject(indexes));
        }

        public void Dispose()
        {
            // Unsubscribing matters because the events are static: without it, later tests would
            // also fill this instance's lists.
            IndexManager.Error -= OnError;
            IndexManager.Info -= OnInfo;
            listener.Dispose();
            // Drops pooled connections to the stopped listener before the folder with its data is
            // deleted recursively.
            SqlConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
