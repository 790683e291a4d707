/*
 * Exercises IndexManager.OptimusPrime against a fresh server per test: reference indexes being
 * created, kept, skipped, failed or recreated, suggested indexes being built from a recorded
 * query, access errors, encrypted run reports, and runs stopped by missing data. Each test sets up
 * databases and a reference list through TestServer, runs one or two jobs, and then checks the
 * returned counters, the indexes that really exist, and the recorded Error and Info events.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using rentaTix.ALNOVIOWebService;
using Xunit;

namespace rentaTix.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Builds one entry of the reference list that WriteReferenceIndexes serializes into
        /// Indexe.json.
        /// </summary>
        private static ALNOVIOWebService.GroupedIndex Reference(DbName database, string table, string name, params string[] columns)
        {
            return new ALNOVIOWebService.GroupedIndex() { Database = database, TableName = table, IndexName = name, Columns = columns };
        }

        /// <summary>
        /// Reads back what the job left in a database. It returns the columns of the index matching
        /// both table and name, or null when there is none. SingleOrDefault throws if two indexes
        /// match.
        /// </summary>
        private static string[] GetLocalColumns(TestServer server, string database, string table, string indexName)
        {
            using (var connection = IndexManager.CreateConnection(server.GetConnectionString(), database))
            {
                // Both table and name must match, because the same index name can exist on several
                // tables (see IX_Suche below).
                return IndexManager.ReadLocalIndexes(connection, database).SingleOrDefault(x => x.TableName == table && x.IndexName == indexName)?.Columns;
            }
        }

        [Fact]
        public void ReferenceIndexesAreCreatedCountedAndSkipped()
        {
            using (var server = new TestServer())
            {
                server.CreateDatabases();
                server.Execute("WorkDef", "CREATE INDEX IX_Einstellungen_Name ON Einstellungen (Name)");
                server.Execute("WorkM012", "CREATE TABLE Artikel (Nr int, Notiz ntext)");
                server.Execute("WorkM012", "CREATE TABLE Rechnung (Nr int, Datum datetime)");
                server.WriteReferenceIndexes(
                    Reference(DbName.Work, "Mandanten", "IX_Mandanten_Name", "Name"),
                    Reference(DbName.WorkDef, "Einstellungen", "IX_Einstellungen_Name", "Name"),
                    Reference(DbName.WorkM001, "Lager", "IX_Lager_Ort", "Ort"),
                    Reference(DbName.WorkM001, "Rechnung", "IX_Rechnung_Datum", "Datum"),
                    Reference(DbName.WorkM001, "Artikel", "IX_Artikel_Notiz", "Notiz"));

                // Item1 holds one result per database and Item2 is expected to be null when the
                // second flag is false.
                var result = IndexManager.OptimusPrime(server.GetConnectionString(), true, false);

                // The WorkM001 references are expected on WorkM012, the database of the single
                // Mandant that CreateDatabases registers.
                Assert.Equal(new[] { "Work", "WorkDef", "WorkM012" }, result.Item1.Select(x => x.DatabaseName));
                Assert.Equal(1, result.Item1[0].IndexesCreated);
                Assert.Equal(new[] { "Name" }, GetLocalColumns(server, "Work", "Mandanten", "IX_Mandanten_Name"));
                Assert.Equal(1, result.Item1[1].IndexesOk);
                IndexOptimizeResult mandant = result.Item1[2];
                // Of the three WorkM001 references, none is created, one is skipped, one is
                // counted ok and one fails. The Rechnung table gets no index.
                Assert.Equal(new[] { 0, 1, 1, 1 }, new[] { mandant.IndexesCreated, mandant.IndexSkiped, mandant.IndexesOk, mandant.IndexCreationsFailed });
                Assert.Null(GetLocalColumns(server, "WorkM012", "Rechnung", "IX_Rechnung_Datum"));
                // The Artikel reference fails because its column Notiz is ntext, and the failure
                // is reported as a message rather than an error event.
                Assert.Contains("Index 'WorkM012.Artikel.IX_Artikel_Notiz' konnte nicht angelegt werden.", mandant.Messages);
                Assert.Null(result.Item2);
            }
        }

        [Fact]
        public void ReferenceIndexWithOtherColumnsIsRecreatedOnItsOwnTable()
        {
            using (var server = new TestServer())
            {
                server.CreateDatabases();
                server.Execute("WorkM012", "CREATE TABLE Adressen (Nr int, Name nvarchar(100))");
                server.Execute("WorkM012", "CREATE INDEX IX_Suche ON Adressen (Name)");
                server.Execute("WorkM012", "CREATE TABLE Artikel (Nr int, Bezeichnung nvarchar(100), Preis int)");
                // IX_Suche now exists on two tables, and only the Artikel one differs from the
                // reference.
                server.Execute("WorkM012", "CREATE INDEX IX_Suche ON Artikel (Bezeichnung, Preis)");
                server.WriteReferenceIndexes(Reference(DbName.WorkM001, "Artikel", "IX_Suche", "Bezeichnung"));

                IndexOptimizeResult mandant = IndexManager.OptimusPrime(server.GetConnectionString(), true, false).Item1[2];

                // A same-named index with other columns is counted as recreated, not as created or
                // ok.
                Assert.Equal(new[] { 1, 0, 0 }, new[] { mandant.IndexexRecreated, mandant.IndexesCreated, mandant.IndexesOk });
                Assert.Equal(new[] { "Bezeichnung" }, GetLocalColumns(server, "WorkM012", "Artikel", "IX_Suche"));
                // The Adressen index with the same name must stay untouched.
                Assert.Equal(new[] { "Name" }, GetLocalColumns(server, "WorkM012", "Adressen", "IX_Suche"));
                Assert.Empty(server.Errors);
            }
        }

        [Fact]
        public void SuggestedIndexIsCreatedOnce()
        {
            using (var server = new TestServer())
            {
                server.CreateDatabases();
                server.Execute("WorkM012", "CREATE TABLE Buchungen (Nr int, Konto int, Datum datetime)");
                // Recording this query with an equality on Konto and a range on Datum is what the
                // analysis works from.
                server.Execute("WorkM012", "SELECT Nr FROM Buchungen WHERE Konto = @p0 AND Datum > @p1", 4711, "2026-01-01");

                // The job is run twice so the second run can show that an existing suggested index
                // is not built again.
                CheckAnalyticIndexesResult first = IndexManager.OptimusPrime(server.GetConnectionString(), false, true).Item2;
                CheckAnalyticIndexesResult second = IndexManager.OptimusPrime(server.GetConnectionString(), false, true).Item2;

                AnalyseIndex created = Assert.Single(first.CreatedIndexes);
                Assert.Equal("WorkM012", created.Database);
                // The expected column order puts the equality column Konto before the range column
                // Datum.
                Assert.Equal(new[] { "Konto", "Datum" }, GetLocalColumns(server, "WorkM012", created.TableName, created.IndexName));
                Assert.Empty(second.CreatedIndexes);
                Assert.Empty(server.Errors);
            }
        }

        [Fact]
        public void LoginWithoutRightsGetsAccessErrorsAndAWarning()
        {
            using (var server = new TestServer())
            {
                server.CreateDatabases();
                server.WriteReferenceIndexes(Reference(DbName.Work, "Mandanten", "IX_Mandanten_Name", "Name"));

                // The job logs in as "buchhaltung" instead of sa.
                var result = IndexManager.OptimusPrime(server.GetConnectionString("buchhaltung"), true, true);

                // The failed creation is counted as an access error, and the analytic part flags
                // HasAccessError. The run still logs only a Warning info and no error event.
                Assert.Equal(1, result.Item1[0].IndexCreateAccessError);
                Assert.True(result.Item2.HasAccessError);
                Assert.Contains(server.Infos, x => x.Level == EventHandler.OperationStartedEventArgs.MessageLevelType.Warning);
                Assert.Empty(server.Errors);
            }
        }

        [Fact]
        public void EachRunReportsEncrypted()
        {
            using (var server = new TestServer())
            {
                server.CreateDatabases();
                server.WriteReferenceIndexes(Reference(DbName.Work, "Mandanten", "IX_Mandanten_Name", "Name"));

                IndexManager.OptimusPrime(server.GetConnectionString(), true, false);
                IndexManager.OptimusPrime(server.GetConnectionString(), true, false);

                // Each run appends one line to Reports.txt, so two runs give two lines.
                string[] reports = File.ReadAllLines(Path.Combine(server.Folder, "Reports.txt"));
                Assert.Equal(2, reports.Length);
                // Every line is encrypted JSON. Kundennr 4711 comes from the Werte row written by
                // CreateDatabases.
                var first = JsonConvert.DeserializeObject<IndexManagerReportItem>(ALNOVIOCrypt.Decrypt(reports[0]));
                Assert.Equal(4711, first.Kundennr);
                Assert.Equal(1, first.IndexeAusMusterErzeugt);
                // The second run creates nothing because the first run already built the index.
                Assert.Equal(0, JsonConvert.DeserializeObject<IndexManagerReportItem>(ALNOVIOCrypt.Decrypt(reports[1])).IndexeAusMusterErzeugt);
            }
        }

        [Fact]
        public void MissingMandantDatabaseStopsTheRun()
        {
            using (var server = new TestServer())
            {
                // The Mandant points to a directory, M099, for which no database was created.
                server.CreateDatabases("Daten\\M099");

                // A missing Mandant database aborts the whole job: it returns null and raises
                // exactly one critical error.
                Assert.Null(IndexManager.OptimusPrime(server.GetConnectionString(), true, true));
                Assert.True(Assert.Single(server.Errors).IsCritical);
            }
        }

        [Fact]
        public void MissingReferenceListGivesAnError()
        {
            using (var server = new TestServer())
            {
                server.CreateDatabases();

                // No Indexe.json is written, so the reference list cannot be loaded.
                var result = IndexManager.OptimusPrime(server.GetConnectionString(), true, false);

                // Without the list, no database results are produced and one error reports the
                // failed load.
                Assert.Empty(result.Item1);
                Assert.Equal("Die Standard-Indexe konnten nicht vom WebService geladen werden!", Assert.Single(server.Errors).Message);
            }
        }
    }
}
