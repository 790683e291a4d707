/*
 * Holds one row of IndexManager's index query, that is, one column of one index, before the rows
 * are grouped into indexes.
 */
using System;
using System.Data.SqlClient;

namespace rentaTix
{
    public class RawIndex
    {
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public int IndexId { get; set; }
        public int ColumnId { get; set; }
        public string ColumnName { get; set; }
        public string TypeDesc { get; set; }

        /// <summary>
        /// Reads each value by the query's alias names. A NULL string column stays null, and
        /// Convert.ToInt32 turns a NULL id into 0.
        /// </summary>
        public static RawIndex GetFromReader(SqlDataReader reader)
        {
            return new RawIndex()
            {
                TableName = (string) IndexManager.GetFieldValue(reader, "TableName"),
                IndexName = (string) IndexManager.GetFieldValue(reader, "IndexName"),
                IndexId = Convert.ToInt32(IndexManager.GetFieldValue(reader, "IndexId")),
                ColumnId = Convert.ToInt32(IndexManager.GetFieldValue(reader, "ColumnId")),
                ColumnName = (string) IndexManager.GetFieldValue(reader, "ColumnName"),
                TypeDesc = (string)IndexManager.GetFieldValue(reader, "type_desc")
            };
        }
    }
}
