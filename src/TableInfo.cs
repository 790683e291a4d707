/*
 * Lists the base tables of whichever database the connection is currently on. IndexManager calls
 * Load once per database after switching, and matches later checks against the result.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace rentaTix
{
    public class TableInfo
    {
        public string Database { get; set; }
        public string TableName { get; set; }

        public static List<TableInfo> Load(SqlConnection connection)
        {
            var result = new List<TableInfo>();
            // TABLE_CATALOG returns the current database name, which later matching compares
            // against case-insensitively. The BASE TABLE filter leaves views out.
            var command = new SqlCommand("SELECT TABLE_CATALOG AS [Database], TABLE_NAME AS TableName FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'", connection);


            using (SqlDataReader reader = command.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        TableInfo tableInfo = new TableInfo()
                        {
                            TableName = IndexManager.GetFieldValue(reader, "TableName").ToString(),
                            Database = IndexManager.GetFieldValue(reader, "Database").ToString()
                        };

                        result.Add(tableInfo);
                    }
                }
            }

            return result;
        }
    }
}
