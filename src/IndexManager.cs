/*
 * Runs an index optimization across the Work database, the WorkDef database and every Mandant
 * database. OptimusPrime loads the Mandant list, then reads existing non-unique indexes and table
 * names into static state. It then optionally creates reference indexes fetched from a web service
 * and indexes suggested by the server, and finally reports the counts. Progress and failures go
 * out through four static events, and every raise passes null as sender. RawLocalIndexes, tables
 * and _hasError are static and shared between steps, so Mandant.Init, ReadLocalIndexes and
 * LoadTableInfos must run before either check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using rentaTix.EventHandler;

namespace rentaTix
{
    public class IndexManager
    {
        /// <summary>
        /// Set by a step whose failure must stop the run. OptimusPrime clears it at the start, so
        /// an error from an earlier run does not carry over.
        /// </summary>
        private static bool _hasError;
        /// <summary>
        /// Every base table of Work, WorkDef and each Mandant database, filled by LoadTableInfos.
        /// CheckDatabaseIndexes skips reference indexes whose table is not in this list.
        /// </summary>
        private static List<TableInfo> tables;

        /// <summary>
        /// Returns one row per column of every index on user tables that is not a primary key, not
        /// unique and not a unique constraint. The inner join to sys.index_columns drops heaps.
        /// Included columns are not filtered, so they come back as columns too. The ORDER BY keeps
        /// each index's rows together in column order, and ReadLocalIndexes relies on that order
        /// when it groups the rows.
        /// </summary>
        private const string IndexQuery = "SELECT TableName = t.name, IndexName = ind.name, IndexId = ind.index_id, ColumnId = ic.index_column_id, ColumnName = col.name, ind.type_desc FROM sys.indexes ind INNER JOIN sys.index_columns ic ON  ind.object_id = ic.object_id and ind.index_id = ic.index_id INNER JOIN sys.columns col ON ic.object_id = col.object_id and ic.column_id = col.column_id INNER JOIN sys.tables t ON ind.object_id = t.object_id WHERE ind.is_primary_key = 0 AND ind.is_unique = 0 AND ind.is_unique_constraint = 0 AND t.is_ms_shipped = 0 ORDER BY t.name, ind.name, ind.index_id, ic.index_column_id;";

        /// <summary>
        /// These delegates match the static events below. Because the events are static,
        /// subscribers stay attached across runs.
        /// </summary>
        public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
        public delegate void InfoEventHandler(object sender, InfoEventArgs e);
        public delegate void OperationCompletedEventHandler(object sender, OperationCompletedEventArgs e);
        public delegate void OperationStartedEventHandler(object sender, OperationStartedEventArgs e);

        public static event OperationStartedEventHandler OperationStarted;
        public static event OperationCompletedEventHandler OperationCompleted;
        public static event ErrorEventHandler Error;
        public static event InfoEventHandler Info;

        /// <summary>
        /// Holds the existing indexes of all databases, as read by ReadLocalIndexes.
        /// CheckAnalyticIndexes appends each index it creates, so the same name is not created
        /// twice in one run.
        /// </summary>
        private static List<GroupedIndex> RawLocalIndexes { get; set; }

        /// <summary>
        /// Returns null if the local index list or the table list could not be loaded. Otherwise it
        /// returns a tuple, and an item is null when its flag turned that check off.
        /// </summary>
        public static Tuple<List<IndexOptimizeResult>, CheckAnalyticIndexesResult> OptimusPrime(string connectionString, bool optimiereMusterIndexe, bool optimiereAnalyseIndexe)
        {
            _hasError = false;

            try
            {
                OperationStarted?.Invoke(null, new OperationStartedEventArgs("Mandanten werden geladen", OperationStartedEventArgs.MessageLevelType.Info));
                // Mandant.Cache must be filled first, because every later step loops over it to
                // reach the client databases.
                using (SqlConnection connection = CreateConnection(connectionString, "Work"))
                {
                    Mandant.Init(connection);
                }
                OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(true));
            }
            catch (Exception ex)
            {
                // A failure here is reported but does not set _hasError, so the run goes on with
                // whatever Mandant.Cache holds.
                Error?.Invoke(null, new ErrorEventArgs(ex, "Mandanten-Informationen konnten nicht ausgelesen werden", true));
                OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(false));
            }

            try
            {
                OperationStarted?.Invoke(null, new OperationStartedEventArgs("Lokale Index-Liste wird geladen", OperationStartedEventArgs.MessageLevelType.Info));
                using (SqlConnection connection = CreateConnection(connectionString, "Work"))
                {
                    RawLocalIndexes = ReadLocalIndexes(connection);
                }
                OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(true));
                // This counts grouped indexes across all databases, not the rows returned by
                // IndexQuery.
                Info?.Invoke(null, new InfoEventArgs("Aktuell vorhandene DB-Indexe: " + RawLocalIndexes.Count, OperationStartedEventArgs.MessageLevelType.Info));
            }
            catch (Exception ex)
            {
                Error?.Invoke(null, new ErrorEventArgs(ex, "Die Standard-Indexe konnten nicht geprüft werden!", true));
                OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(false));
                _hasError = true;
            }

            if (_hasError)
            {
                return null;
            }

            // LoadTableInfos reports its own progress and sets _hasError on failure instead of
            // throwing.
            LoadTableInfos(connectionString);

            if (_hasError)
            {
                return null;
            }

            List<IndexOptimizeResult> defaultIndexesResult = null;
            CheckAnalyticIndexesResult analyticIndexesResult = null;

            if (optimiereMusterIndexe)
            {
                defaultIndexesResult = CheckDefaultIndexes(connectionString);
            }

            if (optimiereAnalyseIndexe)
            {
                analyticIndexesResult = CheckAnalyticIndexes(connectionString);
            }

            // HasAccessError is set only when CheckAnalyticIndexes hit SQL error number 300.
            if (analyticIndexesResult != null && analyticIndexesResult.HasAccessError)
            {
                Info?.Invoke(null, new InfoEventArgs("Die vorgeschlagenen Indexe konnten nicht angelegt werden.\n  Vermutlich hat der SqlBenutzer nicht die benötigten Rechte auf die Master-Datenbank", OperationStartedEventArgs.MessageLevelType.Warning));
            }

            // The connection opened here is closed by ReportResult, which owns it from this point
            // on.
            ReportResult(defaultIndexesResult, analyticIndexesResult, CreateConnection(connectionString, "Work"));

            return new Tuple<List<IndexOptimizeResult>, CheckAnalyticIndexesResult>(defaultIndexesResult, analyticIndexesResult);
        }

        /// <summary>
        /// Builds a summary of both results, serializes it to JSON, encrypts it and sends it to the
        /// web service. Any exception is caught and ignored, including a failed customer number
        /// lookup, so reporting never changes what the run returns.
        /// </summary>
        private static void ReportResult(List<IndexOptimizeResult> checkDefaultIndexesResult, CheckAnalyticIndexesResult checkAnalyticIndexesResult, SqlConnection connection)
        {
            try
            {
                var webServiceWorker = new ALNOVIOWebService.ALNOVIOWebServiceWorker();
                string data = JsonConvert.SerializeObject(new { checkDefaultIndexesResult, checkAnalyticIndexesResult });

                // The failure count adds the per-database IndexCreationsFailed values to the
                // number of suggested indexes that threw. For example, failures of 1 in Work and 2
                // in WorkM001 plus 3 failed suggestions give 6. A null result counts as 0.
                var reportItem = new IndexManagerReportItem()
                {
                    Kundennr = ReadKundennummer(connection),
                    AccessError = checkAnalyticIndexesResult != null && checkAnalyticIndexesResult.HasAccessError,
                    FehlerHafteIndexErzeugungen = (checkDefaultIndexesResult?.Sum(x => x.IndexCreationsFailed) ?? 0) + (checkAnalyticIndexesResult?.ErrorIndexes.Count ?? 0),
                    IndexeAusMusterErzeugt = checkDefaultIndexesResult != null
                        ? checkDefaultIndexesResult.Sum(x => x.IndexesCreated)
                        : 0,
                    IndexeAusVorschlagErzeugt = checkAnalyticIndexesResult != null && checkAnalyticIndexesResult.CreatedIndexes != null
                        ? checkAnalyticIndexesResult.CreatedIndexes.Count
                        : 0,
                    Data = data
                };

                webServiceWorker.ReportIndexManager(ALNOVIOCrypt.Encrypt(JsonConvert.SerializeObject(reportItem)));
            }
            catch (Exception)
            {
            }

            // This check runs after the try, so the connection is closed even when building or
            // sending the report failed.
            if (connection != null)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Switches the passed connection to Work, so the caller finds it left there. ExecuteScalar
        /// returns null when no row matches, and Convert.ToInt32 turns null into 0.
        /// </summary>
        private static int ReadKundennummer(SqlConnection connection)
        {
            connection.ChangeDatabase("Work");
            return Convert.ToInt32(new SqlCommand("SELECT TOP 1 Wert FROM Werte WHERE Variable LIKE 'Kundennr'", connection).ExecuteScalar());
        }

        private static void LoadTableInfos(string connectionString)
        {
            // The list is replaced on each call, so a run never sees tables from an earlier run.
            tables = new List<TableInfo>();
            OperationStarted?.Invoke(null, new OperationStartedEventArgs("Tabellen-Informationen werden geladen", OperationStartedEventArgs.MessageLevelType.Info));

            try
            {
                using (SqlConnection connection = CreateConnection(connectionString, "Work"))
                {
                    // One open connection is reused by switching databases. TableInfo.Load tags
                    // each row with the current database name, so each switch must come before its
                    // load.
                    tables.AddRange(TableInfo.Load(connection));
                    connection.ChangeDatabase("WorkDef");
                    tables.AddRange(TableInfo.Load(connection));

                    foreach (Mandant mandant in Mandant.Cache)
                    {
                        connection.ChangeDatabase(mandant.DatabaseName);
                        tables.AddRange(TableInfo.Load(connection));
                    }
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(null, new ErrorEventArgs(ex, "Tabellen-Informationen konnten nicht abgerufen werden.", true));
                _hasError = true;
            }

            OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(!_hasError));
        }

        /// <summary>
        /// Fetches the reference index list once from the web service. It then checks that list
        /// against Work, WorkDef and each Mandant database, in that order, on one shared
        /// connection, producing one IndexOptimizeResult per database.
        /// </summary>
        private static List<IndexOptimizeResult> CheckDefaultIndexes(string connectionString)
        {
            List<ALNOVIOWebService.GroupedIndex> remoteIndexes = null;
            var result = new List<IndexOptimizeResult>();

            using (SqlConnection connection = CreateConnection(connectionString, "Work"))
            {
                try
                {
                    OperationStarted?.Invoke(null, new OperationStartedEventArgs("Remote Index-Liste wird geladen", OperationStartedEventArgs.MessageLevelType.Info));
                    // The web request uses the system proxy settings.
                    remoteIndexes = new ALNOVIOWebService.ALNOVIOWebServiceWorker() { Proxy = WebRequest.GetSystemWebProxy() }.GetIndexe().ToList();
                    OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(true));
                    Info?.Invoke(null, new InfoEventArgs(string.Format("Anzahl geladener Indexe aus der Referenz: {0}", remoteIndexes.Count), OperationStartedEventArgs.MessageLevelType.Info));
                }
                catch (Exception ex)
                {
                    Error?.Invoke(null, new ErrorEventArgs(ex, "Die Standard-Indexe konnten nicht vom WebService geladen werden!", true));
                    OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(false));
                    _hasError = true;
                }

                // If the reference list could not be loaded, the empty list is returned and
                // _hasError stays set.
                if (_hasError)
                {
                    return result;
                }

                // An exception in any database ends the loop, and the result then holds only the
                // databases checked before it.
                try
                {
                    OperationStarted?.Invoke(null, new OperationStartedEventArgs("Prüfe Indexe: [Work]", OperationStartedEventArgs.MessageLevelType.Info));
                    result.Add(CheckDatabaseIndexes("Work", RawLocalIndexes, remoteIndexes, connection));
                    OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(true));
                    EchoIndexCreationResult(result.Last());

                    OperationStarted?.Invoke(null, new OperationStartedEventArgs("Prüfe Indexe: [WorkDef]", OperationStartedEventArgs.MessageLevelType.Info));
                    result.Add(CheckDatabaseIndexes("WorkDef", RawLocalIndexes, remoteIndexes, connection));
                    OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(true));
                    EchoIndexCreationResult(result.Last());

                    foreach (Mandant mandant in Mandant.Cache)
                    {
                        OperationStarted?.Invoke(null, new OperationStartedEventArgs("Prüfe Indexe: [" + mandant.DatabaseName + "]", OperationStartedEventArgs.MessageLevelType.Info));
                        result.Add(CheckDatabaseIndexes(mandant.DatabaseName, RawLocalIndexes, remoteIndexes, connection));
                        OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(true));
                        EchoIndexCreationResult(result.Last());
                    }
                }
                catch (Exception ex)
                {
                    Error?.Invoke(null, new ErrorEventArgs(ex, "Fehler beim überprüfen/anlegen der Indexe", true));
                    OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(false));
                }
            }

            return result;
        }

        /// <summary>
        /// Raises the five counters of one database as a single multi-line info message.
        /// </summary>
        private static void EchoIndexCreationResult(IndexOptimizeResult resultSet)
        {
            Info?.Invoke(null, new InfoEventArgs(string.Format("|- Erzeugte Indexe: {0}\n  |- Gültige Indexe: {1}\n  |- Erneut angelegte Indexe: {2}\n  |- Übersprungene Indexe: {3}\n  |- Nicht erzeugte Indexe: {4}\n",
                resultSet.IndexesCreated, resultSet.IndexesOk, resultSet.IndexexRecreated, resultSet.IndexSkiped, resultSet.IndexCreationsFailed), OperationStartedEventArgs.MessageLevelType.Info));
        }

        /// <summary>
        /// Checks every reference index meant for this kind of database. The names Work and WorkDef
        /// are matched case-insensitively, and any other name maps to WorkM001. For example,
        /// WorkM002 receives the same reference indexes as WorkM001. Each index is converted to a
        /// local GroupedIndex for databaseName. It is checked only if its table exists there;
        /// otherwise it is counted as skipped and a message is added.
        /// </summary>
        public static IndexOptimizeResult CheckDatabaseIndexes(string databaseName, List<GroupedIndex> localIndexes, List<ALNOVIOWebService.GroupedIndex> remoteIndexes, SqlConnection connection)
        {
            var result = new IndexOptimizeResult() { DatabaseName = databaseName };
            // CheckIndex works against this connection, which stays on databaseName after the
            // method returns.
            connection.ChangeDatabase(databaseName);

            ALNOVIOWebService.DbName dbName;
            if (databaseName.ToLower() == "work")
            {
                dbName = ALNOVIOWebService.DbName.Work;
            }
            else if (databaseName.ToLower() == "workdef")
            {
                dbName = ALNOVIOWebService.DbName.WorkDef;
            }
            else
            {
                dbName = ALNOVIOWebService.DbName.WorkM001;
            }

            foreach (ALNOVIOWebService.GroupedIndex remoteIndex in remoteIndexes.Where(x => x.Database == dbName))
            {
                GroupedIndex grIndex = GroupedIndex.Convert(remoteIndex, databaseName);
                grIndex.DatabaseName = databaseName;

                // Database and table names are compared case-insensitively against the list filled
                // by LoadTableInfos, so that method must have run first.
                if (tables.Any(x => x.Database.ToLower() == grIndex.DatabaseName.ToLower() && x.TableName.ToLower() == grIndex.TableName.ToLower()))
                {
                    // Each outcome increments one counter. An outcome not listed in the switch
                    // changes no counter.
                    switch (grIndex.CheckIndex(localIndexes, connection))
                    {
                        case GroupedIndex.CheckIndexResult.IndexCreated:
                            result.IndexesCreated++;
                            break;
                        case GroupedIndex.CheckIndexResult.IndexCreationFailed:
                            result.Messages.Add("Index '" + grIndex.DatabaseName + "." + grIndex.TableName + "." + grIndex.IndexName + "' konnte nicht angelegt werden.");
                            result.IndexCreationsFailed++;
                            break;
                        case GroupedIndex.CheckIndexResult.IndexExists:
                            result.IndexesOk++;
                            break;
                        case GroupedIndex.CheckIndexResult.IndexReCreated:
                            result.IndexexRecreated++;
                            break;
                        case GroupedIndex.CheckIndexResult.AccessError:
                            result.IndexCreateAccessError++;
                            break;
                    }
                }
                else
                {
                    result.IndexSkiped++;
                    result.Messages.Add("Index '" + grIndex.DatabaseName + "." + grIndex.TableName + "." + grIndex.IndexName + "' wird übersprungen, da die Tabelle nicht gefunden wurde.");
                }
            }

            return result;
        }

        /// <summary>
        /// Reads indexes from Work, WorkDef and each Mandant database, in that order, through one
        /// connection, and leaves the connection on the last database read. Mandant.Cache must be
        /// filled before this is called.
        /// </summary>
        public static List<GroupedIndex> ReadLocalIndexes(SqlConnection connection)
        {
            var result = new List<GroupedIndex>();
            result.AddRange(ReadLocalIndexes(connection, "Work"));
            result.AddRange(ReadLocalIndexes(connection, "WorkDef"));
            Mandant.Cache.ForEach(x => result.AddRange(ReadLocalIndexes(connection, x.DatabaseName)));
            return result;
        }

        /// <summary>
        /// Switches the connection to databaseName, reads every IndexQuery row, and groups the rows
        /// into one GroupedIndex per table and index name.
        /// </summary>
        public static List<GroupedIndex> ReadLocalIndexes(SqlConnection connection, string databaseName)
        {
            var rawIndexes = new List<RawIndex>();
            connection.ChangeDatabase(databaseName);

            var command = new SqlCommand(IndexQuery, connection);
            using (SqlDataReader reader = command.ExecuteReader())
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        rawIndexes.Add(RawIndex.GetFromReader(reader));
                    }
                }
            }

            // The kind defaults to Work. Unlike in CheckDatabaseIndexes, a name that is neither
            // workdef nor starts with workm stays Work here. For example, WorkM003 becomes
            // WorkM001.
            ALNOVIOWebService.DbName dbName = ALNOVIOWebService.DbName.Work;
            if (databaseName.ToLower() == "workdef")
            {
                dbName = ALNOVIOWebService.DbName.WorkDef;
            }
            else if (databaseName.ToLower().StartsWith("workm"))
            {
                dbName = ALNOVIOWebService.DbName.WorkM001;
            }

            // Rows are grouped by table and index name, as an index name is unique only per table.
            // The type comes from the first row of each group, and the columns keep the query's
            // order.
            return rawIndexes
                .GroupBy(n => new { n.TableName, n.IndexName })
                .Select(g => new
                {
                    g.Key,
                    Columns = g.Select(x => x.ColumnName).ToList(),
                    IndexName = g.First().IndexName,
                    Clustered = g.First().TypeDesc == "CLUSTERED",
                    TableName = g.First().TableName
                })
                .Select(n => new GroupedIndex()
                {
                    IndexName = n.IndexName,
                    Columns = n.Columns.ToArray(),
                    Clustered = n.Clustered,
                    DatabaseName = databaseName,
                    TableName = n.TableName,
                    Database = dbName
                })
                .ToList();
        }

        /// <summary>
        /// Looks the column up by name, so an unknown field name throws. A database NULL comes back
        /// as null rather than DBNull.
        /// </summary>
        public static object GetFieldValue(IDataReader dataReader, string fieldName)
        {
            object result = null;
            int ordinal = dataReader.GetOrdinal(fieldName);
            if (!dataReader.IsDBNull(ordinal))
            {
                result = dataReader.GetValue(ordinal);
            }
            return result;
        }

        /// <summary>
        /// Opens a connection after replacing every [DBName] placeholder in the string. For
        /// example, "Database=[DBName];" with Work becomes "Database=Work;". The caller owns the
        /// open connection and must close it.
        /// </summary>
        public static SqlConnection CreateConnection(string baseConnectionString, string dbName)
        {
            var connection = new SqlConnection(baseConnectionString.Replace("[DBName]", dbName));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Gathers server-suggested indexes for every database. It creates each one whose name is
        /// new for its database and whose table is not on the excluded list. A SqlException on one
        /// index is recorded in ErrorIndexes and the loop goes on. Any other exception, or a
        /// failure while gathering, ends the whole check in the outer catch.
        /// </summary>
        public static CheckAnalyticIndexesResult CheckAnalyticIndexes(string connectionString)
        {
            var result = new CheckAnalyticIndexesResult();

            try
            {
                using (SqlConnection connection = CreateConnection(connectionString, "Work"))
                {
                    OperationStarted?.Invoke(null, new OperationStartedEventArgs("Vorgeschlagegen Indexe werden ermittelt", OperationStartedEventArgs.MessageLevelType.Info));
                    List<AnalyseIndex> analyseIndexes = GetAnalyseIndexe(connection);
                    OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(true));
                    Info?.Invoke(null, new InfoEventArgs(string.Format("Anzahl vorgeschlagener Indexe: {0}", analyseIndexes.Count), OperationStartedEventArgs.MessageLevelType.Info));

                    // Sorting by database groups the creations per database. Within a database,
                    // the order follows the suggestion list.
                    foreach (AnalyseIndex index in analyseIndexes.OrderBy(x => x.Database))
                    {
                        try
                        {
                            // An index counts as existing when its database and index name match,
                            // case-insensitively, whatever its columns are.
                            if (!RawLocalIndexes.Any(x => x.DatabaseName.ToLower() == index.Database.ToLower() && index.IndexName.ToLower() == x.IndexName.ToLower()))
                            {
                                Info?.Invoke(null, new InfoEventArgs("Erzeuge vorgeschlagenen Index: '" + index.IndexName + "'", OperationStartedEventArgs.MessageLevelType.Info));

                                // Table names are lowercased before the lookup, so for example
                                // Rechnung and RECHNUNG are excluded too.
                                var excludedTables = new List<string>() { "re", "angebot", "lieferschein", "rechnung", "kalkulation", "bestellung", "bedarf", "eingangslieferschein" };
                                if (!excludedTables.Contains(index.TableName.ToLower()))
                                {
                                    index.Create(connection);
                                    result.CreatedIndexes.Add(index);
                                    // Adding the new index here makes a later suggestion with the
                                    // same database and name look existing, so it is not created
                                    // again.
                                    RawLocalIndexes.Add(new GroupedIndex() { IndexName = index.IndexName, DatabaseName = index.Database, TableName = index.TableName });
                                }
                            }
                        }
                        catch (SqlException ex)
                        {
                            result.ErrorIndexes.Add(index);
                            Error?.Invoke(null, new ErrorEventArgs(ex, "Ein vorgeschlagener Index konnte nicht angelegt werden. Statement: \"" + ex.Message + "\"", false));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OperationCompleted?.Invoke(null, new OperationCompletedEventArgs(false));

                // Error number 300 only sets HasAccessError and raises no error event, and
                // OptimusPrime later turns it into a warning. Every other failure raises an error
                // event.
                var sqlException = ex as SqlException;
                if (sqlException != null)
                {
                    if (sqlException.Number == 300)
                    {
                        result.HasAccessError = true;
                    }
                    else
                    {
                        Error?.Invoke(null, new ErrorEventArgs(ex, string.Format("Mandanten-Informationen konnten nicht ausgelesen werden. SqlErrorNumber: {0}", sqlException.Number), true));
                    }
                }
                else
                {
                    Error?.Invoke(null, new ErrorEventArgs(ex, "Mandanten-Informationen konnten nicht ausgelesen werden", true));
                }
            }

            return result;
        }

        /// <summary>
        /// Asks for suggestions per database in the order Work, WorkDef, then each Mandant, all
        /// over one connection.
        /// </summary>
        private static List<AnalyseIndex> GetAnalyseIndexe(SqlConnection connection)
        {
            var indexList = new List<AnalyseIndex>();
            indexList.AddRange(AnalyseIndex.GetSugestedIndexList("Work", connection));
            indexList.AddRange(AnalyseIndex.GetSugestedIndexList("WorkDef", connection));
            Mandant.Cache.ForEach(x => indexList.AddRange(AnalyseIndex.GetSugestedIndexList(x.DatabaseName, connection)));
            return indexList;
        }
    }
}
