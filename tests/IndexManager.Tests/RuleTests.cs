/*
 * Checks GroupedIndex SQL generation and column matching, and the encrypt/decrypt round trip,
 * without any server.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rentaTix.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GetSqlQuotesNamesAndNeedsColumns()
        {
            var index = new GroupedIndex() { IndexName = "IX]A", DatabaseName = "WorkM012", TableName = "Artikel", Columns = new[] { "Nr", "Be]z" } };
            // Every name is bracket-quoted with any ] doubled, so IX]A becomes [IX]]A].
            Assert.Equal("CREATE INDEX [IX]]A] ON [WorkM012].[dbo].[Artikel] ([Nr], [Be]]z])", index.GetSql());

            index.Columns = new string[0];
            // An index without columns yields an empty string instead of invalid SQL.
            Assert.Equal("", index.GetSql());
        }

        [Fact]
        public void HasAllColumnsWantsEveryColumnOfTheList()
        {
            var index = new GroupedIndex() { Columns = new[] { "Nr", "Name" } };
            Assert.True(index.HasAllColumns(new List<string>() { "Name" }));
            Assert.False(index.HasAllColumns(new List<string>() { "Name", "Ort" }));
            // The comparison is case-sensitive.
            Assert.False(index.HasAllColumns(new List<string>() { "name" }));
            // An empty list counts as fully contained.
            Assert.True(index.HasAllColumns(new List<string>()));
        }

        [Fact]
        public void CryptRoundTripsAndRejectsNonBase64()
        {
            foreach (string text in new[] { "{\"Kundennr\":4711}", "x" })
            {
                string encrypted = ALNOVIOCrypt.Encrypt(text);
                Assert.NotEqual(text, encrypted);
                Assert.Equal(text, ALNOVIOCrypt.Decrypt(encrypted));
            }
            // Input that is not Base64 decrypts to an empty string instead of throwing.
            Assert.Equal("", ALNOVIOCrypt.Decrypt("kein base64!"));
        }
    }
}
