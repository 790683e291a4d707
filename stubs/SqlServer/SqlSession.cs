// Part of the SQL Server stand-in (see Program.cs): one login's session. It runs T-SQL statements
// on the SQLite file of its current database, rewriting what SQLite lacks (T-SQL's TOP and
// "alias = expression", the catalog views) and answering use, CREATE DATABASE, CREATE INDEX and
// DROP INDEX itself with SQL Server's error numbers. SQLite keeps an index as "table.index", so that
// as in SQL Server its name is unique per table.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    public class Result
    {
        public List<string> Columns = new List<string>();
        public List<object[]> Rows = new List<object[]>();
        /// <summary>
        /// Rows read or changed; -1 where SQL Server sends no count, as for DDL.
        /// </summary>
        public int Count = -1;
        /// <summary>
        /// Set when the statement changed the current database.
        /// </summary>
        public string Database;
    }

    public class SqlSession
    {
        private const string Id = @"(?:\[(?:[^\]]|\]\])*\]|[\w@#$]+)";
        private const string Name = Id + @"(?:\s*\.\s*" + Id + "){0,2}";
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// The catalog views that the library asks for, answered from SQLite's own catalog.
        /// </summary>
        private static readonly Dictionary<string, string> CatalogViews = new Dictionary<string, string>()
        {
            { "INFORMATION_SCHEMA.TABLES", "SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%'" },
            { "sys.tables", "SELECT name, name AS object_id, 0 AS is_ms_shipped FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'" },
            { "sys.columns", "SELECT t.name AS object_id, c.cid + 1 AS column_id, c.name AS name FROM sqlite_master t, pragma_table_info(t.name) c WHERE t.type = 'table'" },
            { "sys.indexes", "SELECT t.name AS object_id, substr(i.name, length(t.name) + 2) AS name, i.seq + 2 AS index_id, i.\"unique\" AS is_unique, i.origin = 'pk' AS is_primary_key, i.origin = 'u' AS is_unique_constraint, 'NONCLUSTERED' AS type_desc FROM sqlite_master t, pragma_index_list(t.name) i WHERE t.type = 'table'" },
            { "sys.index_columns", "SELECT t.name AS object_id, i.seq + 2 AS index_id, k.seqno + 1 AS index_column_id, k.cid + 1 AS column_id FROM sqlite_master t, pragma_index_list(t.name) i, pragma_index_info(i.name) k WHERE t.type = 'table'" },
            { "sys.dm_db_missing_index_details", "SELECT * FROM temp.missing_index_details" }
        };

        private readonly Instance instance;
        private readonly string loginDatabase;
        private readonly bool isSa;
        private SqliteConnection connection;

        /// <summary>
        /// The login sa has every right; any other lacks VIEW SERVER STATE and the right to create
        /// or drop indexes.
        /// </summary>
        public SqlSession(Instance instance, string login, string database)
        {
            this.instance = instance;
            isSa = string.Equals(login, "sa", StringComparison.OrdinalIgnoreCase);
            Use(database);
            loginDatabase = Database;
        }

        public string Database { get; private set; }

        /// <summary>
        /// What a connection reset does: back to the login's database, temporary tables gone.
        /// </summary>
        public void Reset()
        {
            Use(loginDatabase);
        }

        private void Use(string name)
        {
            string found = FindDatabase(name);
            connection?.Dispose();
            connection = instance.Open(found);
            Database = found;
        }

        private string FindDatabase(string name)
        {
            return instance.FindDatabase(name) ?? throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
        }

        private static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        private static string[] GetNames(string list)
        {
            return Regex.Matches(list, Id).Select(x => Unquote(x.Value)).ToArray();
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, IDictionary<string, object> parameters = null)
        {
            var command = new SqliteCommand(sql, connection);
            foreach (KeyValuePair<string, object> parameter in parameters ?? new Dictionary<string, object>())
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            return command;
        }

        public Result Execute(string sql, IDictionary<string, object> parameters)
        {
            try
            {
                return ExecuteStatement(sql.Trim().TrimEnd(';').Trim(), parameters);
            }
            catch (SqliteException ex)
            {
                Match match = Regex.Match(ex.Message, @"no such (table|column): ([\w.]+)");
                if (!match.Success)
                {
                    // Other SQLite errors keep SQLite's message under number 50000 instead of the
                    // number SQL Server would raise.
                    throw new SqlError(50000, ex.Message);
                }
                throw match.Groups[1].Value == "table"
                    ? new SqlError(208, "Invalid object name '" + match.Groups[2].Value + "'.")
                    : new SqlError(207, "Invalid column name '" + match.Groups[2].Value + "'.");
            }
        }

        private Result ExecuteStatement(string sql, IDictionary<string, object> parameters)
        {
            Match match;
            if ((match = Regex.Match(sql, "^use\\s+(" + Id + ")$", Options)).Success)
            {
                Use(Unquote(match.Groups[1].Value));
                return new Result() { Database = Database };
            }
            if ((match = Regex.Match(sql, "^create\\s+database\\s+(" + Id + ")$", Options)).Success)
            {
                string name = Unquote(match.Groups[1].Value);
                if (instance.FindDatabase(name) != null)
                {
                    throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                }
                instance.Create(name);
                return new Result();
            }
            if ((match = Regex.Match(sql, "^create\\s+(?:nonclustered\\s+)?index\\s+(" + Id + ")\\s+on\\s+(" + Name + ")\\s*\\(([^)]*)\\)(?:\\s*include\\s*\\(([^)]*)\\))?$", Options)).Success)
            {
                // CREATE INDEX with UNIQUE, CLUSTERED, a WHERE filter or WITH options misses this
                // pattern and goes to SQLite unchanged, without the per-table naming and the
                // checks below, while SQL Server accepts those forms.
                return CreateIndex(Unquote(match.Groups[1].Value), GetNames(match.Groups[2].Value), GetNames(match.Groups[3].Value), GetNames(match.Groups[4].Value));
            }
            if ((match = Regex.Match(sql, "^drop\\s+index\\s+(" + Id + ")\\s+on\\s+(" + Name + ")$", Options)).Success)
            {
                // Only the table part of the name is used, so DROP INDEX on a three-part name acts
                // on the current database, where SQL Server drops the index in the named one.
                return DropIndex(Unquote(match.Groups[1].Value), GetNames(match.Groups[2].Value).Last());
            }
            return Query(sql, parameters);
        }

        private Result CreateIndex(string indexName, string[] tableName, string[] keyColumns, string[] includedColumns)
        {
            string table = tableName.Last();
            string database = tableName.Length == 3 ? tableName[0] : Database;
            if (!isSa)
            {
                throw NoObject(table);
            }

            string found = FindDatabase(database);
            using (SqliteConnection target = instance.Open(found))
            {
                Dictionary<string, string> columns = GetColumns(target, table);
                if (columns.Count == 0)
                {
                    throw NoObject(table);
                }
                if (IndexExists(target, table, indexName))
                {
                    throw new SqlError(1913, "The operation failed because an index or statistics with name '" + indexName + "' already exists on table 'dbo." + table + "'.");
                }
                foreach (string column in keyColumns.Concat(includedColumns).Where(x => !columns.ContainsKey(x)))
                {
                    throw new SqlError(1911, "Column name '" + column + "' does not exist in the target table or view.");
                }
                foreach (string column in keyColumns.Where(x => Regex.IsMatch(columns[x], @"^(n?text|image)$|\(\s*-1\s*\)")))
                {
                    throw new SqlError(1919, "Column '" + column + "' in table '" + table + "' is of a type that is invalid for use as a key column in an index.");
                }

                // The included columns are kept as trailing key columns.
                Command(target, "CREATE INDEX " + Quote(StoredIndexName(table, indexName)) + " ON " + Quote(table) + " (" + string.Join(", ", keyColumns.Concat(includedColumns).Select(Quote)) + ")").ExecuteNonQuery();
                DropMissingIndexes(found, table);
            }
            return new Result();
        }

        private Result DropIndex(string indexName, string table)
        {
            if (!isSa)
            {
                throw NoObject(table);
            }
            if (!IndexExists(connection, table, indexName))
            {
                throw new SqlError(3701, "Cannot drop the index '" + table + "." + indexName + "', because it does not exist or you do not have permission.");
            }
            Command(connection, "DROP INDEX " + Quote(StoredIndexName(table, indexName))).ExecuteNonQuery();
            DropMissingIndexes(Database, table);
            return new Result();
        }

        /// <summary>
        /// The table's columns with their declared types in lower case; none where the table is
        /// missing. Names compare ignoring case.
        /// </summary>
        private static Dictionary<string, string> GetColumns(SqliteConnection target, string table)
        {
            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (SqliteDataReader reader = Command(target, "SELECT name, type FROM pragma_table_info(@t)", new Dictionary<string, object>() { { "@t", table } }).ExecuteReader())
            {
                while (reader.Read())
                {
                    columns[reader.GetString(0)] = reader.GetString(1).ToLowerInvariant();
                }
            }
            return columns;
        }

        private static SqlError NoObject(string table)
        {
            return new SqlError(1088, "Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
        }

        /// <summary>
        /// SQLite's index names are unique per database, SQL Server's per table.
        /// </summary>
        private static string StoredIndexName(string table, string indexName)
        {
            return table + "." + indexName;
        }

        private static bool IndexExists(SqliteConnection target, string table, string indexName)
        {
            return Command(target, "SELECT name FROM sqlite_master WHERE type = 'index' AND name = @i COLLATE NOCASE", new Dictionary<string, object>() { { "@i", StoredIndexName(table, indexName) } }).ExecuteScalar() != null;
        }

        /// <summary>
        /// As SQL Server does when a table's indexes change.
        /// </summary>
        private void DropMissingIndexes(string database, string table)
        {
            lock (instance.MissingIndexes)
            {
                instance.MissingIndexes.RemoveAll(x => string.Equals(x[0], database, StringComparison.OrdinalIgnoreCase) && string.Equals(x[1], table, StringComparison.OrdinalIgnoreCase));
            }
        }

        private Result Query(string sql, IDictionary<string, object> parameters)
        {
            string text = Translate(sql, out bool readsCatalog);
            if (Regex.IsMatch(sql, @"\bsys\.dm_db_missing_index_details\b", Options))
            {
                if (!isSa)
                {
                    throw new SqlError(300, "VIEW SERVER STATE permission was denied on object 'server', database 'master'.");
                }
                FillMissingIndexTable();
            }

            var result = new Result();
            using (SqliteDataReader reader = Command(connection, text, parameters).ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Columns.Add(reader.GetName(i));
                }
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    // One longer string fails the whole query here, while SQL Server returns such
                    // values in full.
                    if (row.Any(x => x is string value && value.Length > 4000))
                    {
                        throw new SqlError(50000, "A value holds more than 4000 characters, more than this stand-in sends.");
                    }
                    result.Rows.Add(row);
                }
                if (reader.FieldCount > 0)
                {
                    result.Count = result.Rows.Count;
                }
                else if (Regex.IsMatch(text, @"^(insert|update|delete)\b", Options))
                {
                    result.Count = reader.RecordsAffected;
                }
            }
            // Missing indexes come only from SELECT, UPDATE and DELETE with a WHERE clause and
            // never from a catalog query; conditions in a JOIN's ON never count, unlike SQL
            // Server's optimizer, which also records columns from join predicates.
            if (!readsCatalog && Regex.IsMatch(text, @"^(select|update|delete)\b.*\bwhere\b", Options))
            {
                RecordMissingIndexes(text, parameters);
            }
            return result;
        }

        /// <summary>
        /// Turns T-SQL into SQLite's dialect: no dbo prefix, (max) as (-1) in type names, TOP n as
        /// LIMIT n, "alias = expression" in the select list as "expression AS alias", and the
        /// catalog views as subqueries.
        /// </summary>
        private static string Translate(string sql, out bool readsCatalog)
        {
            // Only the dbo schema is known here: its prefix is removed, and every object shows as
            // dbo in the catalog views.
            string text = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\s*\.", "", Options);
            text = Regex.Replace(text, @"\(\s*max\s*\)", "(-1)", Options);
            Match top = Regex.Match(text, @"^select\s+top\s*\(?\s*(\d+)\s*\)?\s+(.*)$", Options);
            if (top.Success)
            {
                text = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            }
            if (Regex.IsMatch(text, @"^select\b", Options))
            {
                List<int> positions = GetTopLevelPositions(text).ToList();
                int from = positions.Where(i => Regex.IsMatch(text.Substring(i), @"^\bfrom\b", Options) && (i == 0 || !char.IsLetterOrDigit(text[i - 1]))).DefaultIfEmpty(text.Length).First();
                var items = new List<string>();
                int start = 6;
                foreach (int comma in positions.Where(i => i < from && text[i] == ',').Append(from))
                {
                    items.Add(Regex.Replace(text.Substring(start, comma - start), @"^\s*(\[[^\]]*\]|\w+)\s*=(?!=)\s*(.+?)\s*$", "$2 AS $1", Options));
                    start = comma + 1;
                }
                text = "SELECT " + string.Join(", ", items) + " " + text.Substring(from);
            }

            readsCatalog = false;
            foreach (KeyValuePair<string, string> view in CatalogViews)
            {
                // Each catalog view becomes a subquery over SQLite's own catalog, so object_id
                // there is the table's name rather than an integer as in SQL Server, every index
                // is reported NONCLUSTERED with index_id counting from 2, and no row stands for a
                // heap or a clustered index.
                string next = Regex.Replace(text, @"\b" + Regex.Escape(view.Key) + @"\b", "(" + view.Value + ")", Options);
                readsCatalog |= next != text;
                text = next;
            }
            return text;
        }

        /// <summary>
        /// The positions of the text that stand outside parentheses, brackets and string literals.
        /// </summary>
        private static IEnumerable<int> GetTopLevelPositions(string text)
        {
            int depth = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    quote = c == quote ? '\0' : quote;
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '[')
                {
                    quote = ']';
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (depth == 0)
                {
                    yield return i;
                }
            }
        }

        private void FillMissingIndexTable()
        {
            Command(connection, "CREATE TEMP TABLE IF NOT EXISTS missing_index_details (database_id, statement, equality_columns, inequality_columns, included_columns)").ExecuteNonQuery();
            Command(connection, "DELETE FROM temp.missing_index_details").ExecuteNonQuery();
            lock (instance.MissingIndexes)
            {
                foreach (string[] entry in instance.MissingIndexes)
                {
                    // included_columns is always NULL here, where SQL Server lists the further
                    // columns the query reads.
                    Command(connection, "INSERT INTO temp.missing_index_details VALUES (@id, @statement, @equality, @inequality, NULL)", new Dictionary<string, object>()
                    {
                        { "@id", instance.GetDatabaseId(entry[0]) },
                        { "@statement", "[" + entry[0] + "].[dbo].[" + entry[1] + "]" },
                        { "@equality", entry[2] },
                        { "@inequality", entry[3] }
                    }).ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Asks SQLite for the query's plan; for each table scanned without an index, records the
        /// table's columns that the WHERE clause compares with = (equality) or with another
        /// comparison (inequality), as SQL Server's missing-index data does.
        /// </summary>
        private void RecordMissingIndexes(string text, IDictionary<string, object> parameters)
        {
            var scanned = new List<string>();
            using (SqliteDataReader reader = Command(connection, "EXPLAIN QUERY PLAN " + text, parameters).ExecuteReader())
            {
                while (reader.Read())
                {
                    Match scan = Regex.Match(reader.GetString(3), @"^SCAN (\w+)$");
                    if (scan.Success)
                    {
                        scanned.Add(scan.Groups[1].Value);
                    }
                }
            }

            // Aliases name their tables; string literals are left out of the comparisons.
            var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match source in Regex.Matches(text, @"\b(?:from|join|update)\s+(" + Id + @")(?:\s+(?:as\s+)?(\w+))?", Options))
            {
                tables[Unquote(source.Groups[1].Value)] = Unquote(source.Groups[1].Value);
                tables[source.Groups[2].Value] = Unquote(source.Groups[1].Value);
            }
            string where = Regex.Replace(Regex.Match(text, @"\bwhere\b(.*)$", Options).Groups[1].Value, @"'(?:[^']|'')*'", "''");
            MatchCollection comparisons = Regex.Matches(where, @"(\[[^\]]+\]|\w+)\s*(<>|!=|<=|>=|=|<|>)");

            foreach (string name in scanned.Where(tables.ContainsKey))
            {
                string table = (string)Command(connection, "SELECT name FROM sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE", new Dictionary<string, object>() { { "@t", tables[name] } }).ExecuteScalar();
                if (table == null)
                {
                    continue;
                }
                Dictionary<string, string> columns = GetColumns(connection, table);
                var equality = new List<string>();
                var inequality = new List<string>();
                foreach (Match comparison in comparisons)
                {
                    string column = columns.Keys.FirstOrDefault(x => string.Equals(x, Unquote(comparison.Groups[1].Value), StringComparison.OrdinalIgnoreCase));
                    List<string> list = comparison.Groups[2].Value == "=" ? equality : inequality;
                    if (column != null && !list.Contains(column))
                    {
                        list.Add(column);
                    }
                }
                inequality.RemoveAll(equality.Contains);
                if (equality.Count + inequality.Count == 0)
                {
                    continue;
                }

                string[] entry = { Database, table, FormatColumns(equality), FormatColumns(inequality) };
                lock (instance.MissingIndexes)
                {
                    if (!instance.MissingIndexes.Any(x => x.SequenceEqual(entry, StringComparer.OrdinalIgnoreCase)))
                    {
                        instance.MissingIndexes.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// SQL Server's form "[A], [B]"; null where there is none.
        /// </summary>
        private static string FormatColumns(List<string> columns)
        {
            return columns.Count == 0 ? null : string.Join(", ", columns.Select(x => "[" + x + "]"));
        }
    }
}
