/*
 * Covers connection-level tools beyond plain queries: GetExecutionPlan, and a CSV export from
 * items followed by an import into a table of the same shape. The round trip is checked for values
 * that need CSV quoting and for keeping NULL apart from an empty string. Unsupported formats,
 * missing files and a closed connection are then shown to fail.
 */
using System;
using System.IO;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    public class TransferTests
    {
        [Fact]
        public void PlanNamesItsTable()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE items(id INTEGER PRIMARY KEY, name nvarchar(20))");
                Assert.Contains("items", connection.GetExecutionPlan("SELECT name FROM items WHERE id = 1"));
            }
        }

        [Fact]
        public void ExportedRowsImportIntoAnotherTable()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                string file = Path.Combine(db.Path, "items.csv");
                const string create = "(id int, name nvarchar(40), price double)";
                TempDatabase.Execute(connection, "CREATE TABLE items" + create + "; CREATE TABLE copy" + create);
                // Row 2 holds a comma, double quotes, a line break and a NULL price; row 3 has an
                // empty name; row 4 has a NULL name.
                TempDatabase.Execute(connection, "INSERT INTO items VALUES(1, 'plain', 1.5), (2, 'comma, \"quote\"\nand break', NULL), (3, '', 2), (4, NULL, 3)");
                connection.ExportData("items", file, "csv");
                connection.ImportData("copy", file, "csv");
                int done = 0, total = 0;
                // Exporting again through CBulkExportFile captures the progress callback. Only the
                // last call's byte counts are kept, and both must equal the final file length.
                using (var export = new CBulkExportFile())
                    export.Export(connection.sdkConnection, "items", file, "csv", (ref int bytes, ref int totalBytes) => { done = bytes; total = totalBytes; });
                Assert.Equal(new[] { new FileInfo(file).Length, new FileInfo(file).Length }, new long[] { done, total });
                Assert.Equal(0L, new ObbetecCommand("SELECT COUNT(*) FROM (SELECT * FROM items EXCEPT SELECT * FROM copy)", connection).ExecuteScalar());
                // Each copied row passes only if name is NULL exactly for id 4 and price is NULL
                // exactly for id 2. A result of 4 therefore shows that the empty name in row 3 did
                // not turn into NULL.
                Assert.Equal(4L, new ObbetecCommand("SELECT COUNT(*) FROM copy WHERE (name IS NULL) = (id = 4) AND (price IS NULL) = (id = 2)", connection).ExecuteScalar());

                Assert.Contains("xml", Assert.Throws<ServerException>(() => connection.ExportData("items", file, "xml")).Message);
                Assert.Throws<ServerException>(() => connection.ImportData("copy", file + ".missing", "csv"));
                connection.Close();
                Assert.Throws<InvalidOperationException>(() => connection.ExportData("items", file, "csv"));
                Assert.Throws<InvalidOperationException>(() => connection.ImportData("copy", file, "csv"));
                Assert.Throws<InvalidOperationException>(() => connection.GetExecutionPlan("SELECT 1"));
            }
        }
    }
}
