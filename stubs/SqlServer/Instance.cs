// Part of the SQL Server stand-in (see Program.cs): what all its sessions share, the data folder
// with one SQLite file per database, the database ids and the missing-index data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public class Instance
    {
        private readonly string folder;
        private readonly List<string> databaseIds = new List<string>();

        /// <summary>
        /// One entry per distinct suggestion: database, table, equality and inequality columns.
        /// Lock the list itself before use.
        /// </summary>
        public readonly List<string[]> MissingIndexes = new List<string[]>();

        public Instance(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            if (FindDatabase("master") == null)
            {
                Create("master");
            }
        }

        /// <summary>
        /// Returns the database's name as it was created, or null. The name compares ignoring case.
        /// </summary>
        public string FindDatabase(string name)
        {
            return Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension).FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        public int GetDatabaseId(string name)
        {
            lock (databaseIds)
            {
                int index = databaseIds.FindIndex(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    databaseIds.Add(name);
                    index = databaseIds.Count - 1;
                }
                return index + 1;
            }
        }

        /// <summary>
        /// Opening a file that is not there creates it empty.
        /// </summary>
        public void Create(string name)
        {
            Open(name).Dispose();
        }

        /// <summary>
        /// Opens the database's file; DB_NAME() and DB_ID() answer for it.
        /// </summary>
        public SqliteConnection Open(string name)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder() { DataSource = Path.Combine(folder, name + ".db"), Pooling = false }.ToString());
            connection.Open();
            connection.CreateFunction("DB_NAME", () => name);
            connection.CreateFunction("DB_ID", () => GetDatabaseId(name));
            return connection;
        }
    }
}
