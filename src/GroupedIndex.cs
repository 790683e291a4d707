/*
 * Extends the web-service index description with a database name, so it can build and run SQL
 * Server CREATE INDEX and DROP INDEX statements. CheckIndex compares this wanted index with the
 * indexes already present locally. A local index with the same table, name and database whose
 * columns are not all in this index's columns is dropped and then created again. A missing index
 * is created on the given open connection. Identifiers pass through QuoteIdentifier before they
 * enter the SQL text, and drop failures and unhandled SQL errors surface as IndexException with an
 * ErrorType.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using rentaTix.ALNOVIOWebService;

namespace rentaTix
{
    public class GroupedIndex : ALNOVIOWebService.GroupedIndex
    {
        public string DatabaseName { get; set; }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]". A
        /// null name becomes "[]".
        /// </summary>
        internal static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        public string GetSql()
        {
            // Each column gets a trailing ", ", so columns A and B give "[A], [B], ". Trim and
            // TrimEnd then cut this down to "[A], [B]".
            string strColumns = "";
            foreach (string col in Columns)
            {
                strColumns += QuoteIdentifier(col) + ", ";
            }
            strColumns = strColumns.Trim().TrimEnd(new char[] { ',' });

            // With no columns there is no valid statement, so the result is an empty string.
            if (string.IsNullOrWhiteSpace(strColumns))
            {
                return string.Empty;
            }

            // Uses the three-part name database.dbo.table, so the index lands in DatabaseName
            // whatever database the connection is using.
            return "CREATE INDEX " + QuoteIdentifier(IndexName) + " ON " + QuoteIdentifier(DatabaseName) + ".[dbo]." + QuoteIdentifier(TableName) + " (" + strColumns + ")";
        }

        public enum CheckIndexResult
        {
            IndexExists,
            IndexCreated,
            IndexCreationFailed,
            IndexReCreated,
            AccessError
        }

        public CheckIndexResult CheckIndex(List<GroupedIndex> localIndexes, SqlConnection connection)
        {
            // For these table names the check does nothing and reports the index as existing.
            if (new[] {"re", "angebot", "lieferschein", "rechnung", "kalkulation", "bestellung", "bedarf", "eingangslieferschein"}.Contains(TableName.ToLower()))
            {
                return CheckIndexResult.IndexExists;
            }

            // Stays IndexExists when a same-named index is found whose columns all belong to this
            // index.
            CheckIndexResult result = CheckIndexResult.IndexExists;
            string createIndexScript = GetSql();

            // ToList makes a new list, so the Remove below never changes the caller's list.
            localIndexes = localIndexes.Where(x => x.Database == Database).ToList();

            if (localIndexes.Any(x => x.TableName.ToLower() == TableName.ToLower() && x.IndexName.ToLower() == IndexName.ToLower() && x.DatabaseName.ToLower() == DatabaseName.ToLower() && (!HasAllColumns(x.Columns.ToList()))))
            {
                // Takes the first index matching by name. The column test is repeated for that
                // one, because the match above may have come from a different entry.
                GroupedIndex localIndex = localIndexes.Where(x => x.Database == Database).First(x => x.TableName.ToLower() == TableName.ToLower() && x.DatabaseName.ToLower() == DatabaseName.ToLower() && x.IndexName.ToLower() == IndexName.ToLower());
                if (!HasAllColumns(localIndex.Columns.ToList()))
                {
                    if (localIndex.DropIndex(localIndex.IndexName, localIndex.TableName, connection))
                    {
                        result = CheckIndexResult.IndexReCreated;
                        // Removing the dropped entry lets the next test find no match, which
                        // triggers the re-creation.
                        localIndexes.Remove(localIndex);
                    }
                    else
                    {
                        // A drop that reports zero affected rows aborts the whole check.
                        throw new IndexException("Der Index '" + localIndex.IndexName + "' konnte nicht entfernt werden", null, IndexException.ErrorType.IndexCantBeDropped);
                    }
                }
            }

            // Creation runs only when no index with this name exists on the table. An index dropped
            // just above no longer counts, so it is created again.
            if (!localIndexes.Any(x => x.TableName.ToLower() == TableName.ToLower() && x.IndexName.ToLower() == IndexName.ToLower() && x.DatabaseName.ToLower() == DatabaseName.ToLower()))
            {
                using (SqlCommand cmd = new SqlCommand(createIndexScript, connection))
                {
                    try
                    {
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            result = CheckIndexResult.IndexCreationFailed;
                        }
                        else if (result != CheckIndexResult.IndexReCreated)
                        {
                            result = CheckIndexResult.IndexCreated;
                        }
                    }
                    catch (SqlException ex)
                    {
                        // These error numbers end in a result value rather than an exception.
                        // Timeout, deadlock and a column type that cannot be a key count as a
                        // failed creation, and 1088 counts as an access error.
                        const int timeout = -2;
                        const int cancel = 1088;
                        const int deadlock = 1205;
                        const int invalidKeyColumn = 1919;

                        if (ex.Number == timeout)
                        {
                            result = CheckIndexResult.IndexCreationFailed;
                        }
                        else if (ex.Number == cancel)
                        {
                            result = CheckIndexResult.AccessError;
                        }
                        else if (ex.Number == deadlock || ex.Number == invalidKeyColumn)
                        {
                            result = CheckIndexResult.IndexCreationFailed;
                        }
                        else
                        {
                            throw new IndexException("Index " + TableName + "." + IndexName + " konnte nicht angelegt werden. Möglicherweise fehlt dem SQL-Benutzer das entsprechende Recht!", ex, IndexException.ErrorType.IndexCantBeCreated);
                        }
                    }
                }
            }

            return result;
        }

        private bool DropIndex(string indexName, string tableName, SqlConnection connection)
        {
            // Unlike GetSql, this names no database, so it acts on the connection's current
            // database.
            using (SqlCommand cmd = new SqlCommand("DROP INDEX " + QuoteIdentifier(indexName) + " ON dbo." + QuoteIdentifier(tableName), connection))
            {
                try
                {
                    // SQL Server sends no row count for DROP INDEX, so ExecuteNonQuery gives -1.
                    return cmd.ExecuteNonQuery() != 0;
                }
                catch (Exception ex)
                {
                    throw new IndexException("Der Index '" + indexName + "' konnte nicht entfernt werden", ex, IndexException.ErrorType.IndexCantBeDropped);
                }
            }
        }

        /// <summary>
        /// Checks only one direction: every entry of columnList must appear in Columns, by exact
        /// and case-sensitive string match, and order is ignored. An empty list gives true. A list
        /// of [A] against Columns [A, B] passes, while [A, C] fails.
        /// </summary>
        public bool HasAllColumns(List<string> columnList)
        {
            bool columnsOk = true;
            columnList.ForEach(x =>
            {
                if (!Columns.Contains(x))
                {
                    columnsOk = false;
                }
            });
            return columnsOk;
        }

        /// <summary>
        /// Copies the service fields into a new object and attaches the database name needed by
        /// GetSql and CheckIndex.
        /// </summary>
        public static GroupedIndex Convert(ALNOVIOWebService.GroupedIndex index, string databaseName)
        {
            return new GroupedIndex()
            {
                Clustered = index.Clustered,
                Columns = index.Columns,
                Database = index.Database,
                IndexName = index.IndexName,
                TableName = index.TableName,
                DatabaseName = databaseName
            };
        }

        public static void ReadSqlAnalytics()
        {
        }
    }

    public class IndexCheckResult
    {
        public int RunTime { get; set; }
        public int CheckedIndexes { get; set; }
        public List<ALNOVIOWebService.GroupedIndex> CreateIndexes { get; set; }
    }

    /// <summary>
    /// Carries an ErrorType, so callers can tell a failed drop from a failed creation. CheckIndex
    /// raises IndexCantBeDropped and IndexCantBeCreated.
    /// </summary>
    public class IndexException : Exception
    {
        public enum ErrorType
        {
            IndexCantBeDropped,
            IndexCantBeCreated,
            IndexAlreadyExists
        }

        /// <summary>
        /// innerException may be null, as when a drop reports zero affected rows without an SQL
        /// error.
        /// </summary>
        public IndexException(string message, Exception innerException, ErrorType errorCode) : base(message, innerException)
        {
            this.ErrorCode = errorCode;
        }
        public ErrorType ErrorCode { get; private set; }
    }
}
