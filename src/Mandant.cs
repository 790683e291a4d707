/*
 * Loads the client list from the Mandanten table into the static Cache, turning each DBDirectory
 * into a database name. IndexManager loops over Cache to reach every client database, so Init must
 * run first. Each call replaces the list.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace rentaTix
{
    public class Mandant
    {
        public string DatabaseName { get; set; }
        public string Name { get; set; }

        public static List<Mandant> Cache { get; set; }

        public static void Init(SqlConnection connection)
        {
            Cache = new List<Mandant>();
            string sqlSelectMandanten = "SELECT Name, DBDirectory FROM Mandanten";

            SqlCommand command = new SqlCommand(sqlSelectMandanten, connection);

            using (SqlDataReader reader = command.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        Cache.Add(new Mandant()
                        {
                            Name = (string)IndexManager.GetFieldValue(reader, "Name"),
                            DatabaseName =
                                GetDbName(IndexManager.GetFieldValue(reader, "DBDirectory").ToString())
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Removes backslashes and ASCII letters, then prefixes WorkM. For example, the directory
        /// M\001 leaves 001 and gives WorkM001. Digits and any other characters stay.
        /// </summary>
        private static string GetDbName(string dbDirectoryName)
        {
            return "WorkM" + Regex.Replace(dbDirectoryName, @"[\\a-zA-Z]", string.Empty);
        }
    }
}
