using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace rentaTix
{
    /// <summary>
    /// An index that SQL Server's missing-index data suggests for one table.
    /// </summary>
    public class AnalyseIndex
    {
        private const string SuggestionQuery = "SELECT statement, equality_columns, inequality_columns, included_columns FROM sys.dm_db_missing_index_details WHERE database_id = DB_ID()";

        private string statement;
        private List<string> keyColumns;
        private List<string> includedColumns;

        public string Database { get; set; }
        public string TableName { get; set; }
        public string IndexName { get; set; }

        /// <summary>
        /// Switches the connection to databaseName and reads its suggestions. A SqlException, such
        /// as 300 for a user without VIEW SERVER STATE, goes to the caller.
        /// </summary>
        public static List<AnalyseIndex> GetSugestedIndexList(string databaseName, SqlConnection connection)
        {
            var result = new List<AnalyseIndex>();
            connection.ChangeDatabase(databaseName);

            using (SqlDataReader reader = new SqlCommand(SuggestionQuery, connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    var index = new AnalyseIndex()
                    {
                        Database = databaseName,
                        statement = (string)IndexManager.GetFieldValue(reader, "statement"),
                        keyColumns = GetNames(reader, "equality_columns").Concat(GetNames(reader, "inequality_columns")).ToList(),
                        includedColumns = GetNames(reader, "included_columns")
                    };
                    index.TableName = GetNames(reader, "statement").Last();
                    // The same table and key columns always give the same name.
                    index.IndexName = "IX_" + index.TableName + "_" + string.Join("_", index.keyColumns);
                    result.Add(index);
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the names out of a bracketed list such as "[A], [B]" or "[db].[dbo].[table]".
        /// NULL gives an empty list.
        /// </summary>
        private static List<string> GetNames(SqlDataReader reader, string fieldName)
        {
            string list = (string)IndexManager.GetFieldValue(reader, fieldName) ?? string.Empty;
            return Regex.Matches(list, @"\[((?:[^\]]|\]\])*)\]").Cast<Match>().Select(x => x.Groups[1].Value.Replace("]]", "]")).ToList();
        }

        private static string QuoteIdentifiers(IEnumerable<string> names)
        {
            return string.Join(", ", names.Select(GroupedIndex.QuoteIdentifier));
        }

        /// <summary>
        /// The table is named with its database, so the connection may stand on any database.
        /// </summary>
        public void Create(SqlConnection connection)
        {
            string sql = "CREATE INDEX " + GroupedIndex.QuoteIdentifier(IndexName) + " ON " + statement + " (" + QuoteIdentifiers(keyColumns) + ")";
            if (includedColumns.Count > 0)
            {
                sql += " INCLUDE (" + QuoteIdentifiers(includedColumns) + ")";
            }

            using (var command = new SqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
