/*
 * Checks batch variables read into output parameters and stored procedures called by name. A
 * command's text can follow its statement with DECLARE and SET lines. After ExecuteNonQuery,
 * Output or InputOutput parameters named like those variables receive their values, and a
 * parameter with no matching variable keeps its own value.
 */
using System.Data;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    public class ProcedureTests
    {
        [Fact]
        public void OutputParametersReadTheBatchVariables()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE items(id INTEGER PRIMARY KEY, name nvarchar(20), qty int DEFAULT 7, total money DEFAULT 19.95)");
                TempDatabase.Execute(connection, "INSERT INTO items(name) VALUES('first')");

                // scope_identity gives the new row's id 2, since first took 1, and last_row(qty)
                // gives the inserted row's default 7.
                var insert = new ObbetecCommand("INSERT INTO items(name) VALUES(@name)\nDECLARE @id bigint\nSET @id=scope_identity()\nDECLARE @qty int\nSET @qty=last_row(qty)", connection);
                insert.Parameters.Add(new ObbetecParameter("name", "second"));
                ObbetecParameter id = insert.Parameters.Add(TempDatabase.Parameter("id", ObbetecDbType.BigInt, null, ParameterDirection.Output));
                ObbetecParameter qty = insert.Parameters.Add(TempDatabase.Parameter("qty", ObbetecDbType.Int, null, ParameterDirection.Output));
                // No @untouched variable is declared, so the InputOutput value 42 must come back
                // unchanged.
                ObbetecParameter untouched = insert.Parameters.Add(TempDatabase.Parameter("untouched", ObbetecDbType.Int, 42, ParameterDirection.InputOutput));
                insert.ExecuteNonQuery();
                Assert.Equal(2L, id.Value);
                Assert.Equal(7, qty.Value);
                Assert.Equal(42, untouched.Value);

                // last_row reads the updated row: qty 7 times 3 is 21 and total 19.95 times 2 is
                // 39.90. The blank line before the second DECLARE must be accepted.
                var update = new ObbetecCommand("UPDATE items SET qty = qty * 3, total = total * 2 WHERE id = @key\nDECLARE @qty int\nSET @qty=last_row(qty)\n\nDECLARE @tot money\nSET @tot=last_row(total)", connection);
                update.Parameters.Add(new ObbetecParameter("key", 2L));
                qty = update.Parameters.Add(TempDatabase.Parameter("qty", ObbetecDbType.Int, 0, ParameterDirection.InputOutput));
                ObbetecParameter total = update.Parameters.Add(TempDatabase.Parameter("tot", ObbetecDbType.Money, null, ParameterDirection.Output));
                Assert.Equal(1, update.ExecuteNonQuery());
                Assert.Equal(21, qty.Value);
                Assert.Equal(39.90m, total.Value);
            }
        }

        [Fact]
        public void StoredProceduresRunWithParameters()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE items(id INTEGER PRIMARY KEY, name nvarchar(20))");
                TempDatabase.Execute(connection, "INSERT INTO items(name) VALUES('a'), ('b'), ('c')");
                TempDatabase.Execute(connection, "CREATE PROCEDURE items_from AS SELECT name FROM items WHERE id >= @first ORDER BY id");

                // With CommandType.StoredProcedure the text is a procedure name, and @first = 2
                // feeds its WHERE, so only b and c come back. An unknown name must raise
                // ServerException naming it.
                var call = new ObbetecCommand("items_from", connection);
                call.CommandType = CommandType.StoredProcedure;
                call.Parameters.Add(new ObbetecParameter("first", 2));
                using (ObbetecDataReader reader = call.ExecuteReader()) {
                    Assert.True(reader.Read());
                    Assert.Equal("b", reader.GetString(0));
                    Assert.True(reader.Read());
                    Assert.Equal("c", reader.GetString(0));
                    Assert.False(reader.Read());
                }

                call.CommandText = "no_such_procedure";
                Assert.Contains("no_such_procedure", Assert.Throws<ServerException>(() => call.ExecuteReader()).Message);
            }
        }
    }
}
