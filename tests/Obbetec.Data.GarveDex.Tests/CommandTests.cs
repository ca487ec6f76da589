/*
 * Checks ObbetecCommand and ObbetecDataReader. The tests cover each column type written through
 * parameters and read back by typed getters, row counts from ExecuteNonQuery, ExecuteScalar on a
 * result and on an empty query, the reader's schema table and flags, and how engine errors
 * surface. Each test works on a fresh TempDatabase connection, so tables and generated ids start
 * from scratch.
 */
using System;
using System.Data;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// One column per type, in the same order as InsertAll and Values, so reader ordinal k+1
        /// holds the value bound from v[k]; id at ordinal 0 is generated.
        /// </summary>
        const string AllTypes = "CREATE TABLE types(id INTEGER PRIMARY KEY, s smallint, i int, b bigint, f float, d double, dt datetime, " +
                                "v varchar(20), t text, nv nvarchar(20), nt ntext, bl blob, g guid, de decimal(10,2), m money, sm smallmoney, bt bit)";
        const string InsertAll = "INSERT INTO types(s, i, b, f, d, dt, v, t, nv, nt, bl, g, de, m, sm, bt) " +
                                 "VALUES(@s, @i, @b, @f, @d, @dt, @v, @t, @nv, @nt, @bl, @g, @de, @m, @sm, @bt)";

        /// <summary>
        /// Binds the 16 values in order to the named parameters of InsertAll. Strings and decimals
        /// can go into several column types, so varchar, text, ntext, money and smallmoney get an
        /// explicit ObbetecDbType through TempDatabase.Parameter; the other types come from the
        /// value's CLR type.
        /// </summary>
        static ObbetecParameter[] Values(object[] v)
        {
            return new[] {
                new ObbetecParameter("s", v[0]), new ObbetecParameter("i", v[1]), new ObbetecParameter("b", v[2]),
                new ObbetecParameter("f", v[3]), new ObbetecParameter("d", v[4]), new ObbetecParameter("dt", v[5]),
                TempDatabase.Parameter("v", ObbetecDbType.VarChar, v[6]), TempDatabase.Parameter("t", ObbetecDbType.Text, v[7]), new ObbetecParameter("nv", v[8]),
                TempDatabase.Parameter("nt", ObbetecDbType.NText, v[9]), new ObbetecParameter("bl", v[10]), new ObbetecParameter("g", v[11]),
                new ObbetecParameter("de", v[12]), TempDatabase.Parameter("m", ObbetecDbType.Money, v[13]), TempDatabase.Parameter("sm", ObbetecDbType.SmallMoney, v[14]),
                new ObbetecParameter("bt", v[15]) };
        }

        [Fact]
        public void EveryTypeGoesThroughATableAndBack()
        {
            var when = new DateTime(2024, 5, 6, 7, 8, 9);
            var guid = Guid.NewGuid();
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, AllTypes);
                Assert.Equal(1, TempDatabase.Execute(connection, InsertAll, Values(new object[] {
                    (short)-3, 70000, 5000000000L, 1.5f, 2.25, when, "ansi é", "long text", "wide Ж", "wide text",
                    new byte[] { 1, 2, 3 }, guid, 1234.56m, -98765.4321m, 12.5m, true })));
                // The second row binds DBNull for all 16 parameters, so every column except the
                // generated id must read back as null.
                object[] nulls = new object[16];
                for (int k = 0; k < nulls.Length; k++)
                    nulls[k] = DBNull.Value;
                TempDatabase.Execute(connection, InsertAll, Values(nulls));

                // Each typed getter must return the exact value written, including non-ASCII text
                // in the varchar and nvarchar columns, a bigint beyond int range and a four-place
                // money value.
                using (ObbetecDataReader reader = new ObbetecCommand("SELECT * FROM types ORDER BY id", connection).ExecuteReader()) {
                    Assert.True(reader.Read());
                    Assert.Equal(1L, reader.GetInt64(0));
                    Assert.Equal((short)-3, reader.GetInt16(1));
                    Assert.Equal(70000, reader.GetInt32(2));
                    Assert.Equal(5000000000L, reader.GetInt64(3));
                    Assert.Equal(1.5f, reader.GetFloat(4));
                    Assert.Equal(2.25, reader.GetDouble(5));
                    Assert.Equal(when, reader.GetDateTime(6));
                    Assert.Equal("ansi é", reader.GetString(7));
                    Assert.Equal("long text", reader.GetString(8));
                    Assert.Equal("wide Ж", reader.GetString(9));
                    Assert.Equal("wide text", reader.GetString(10));
                    var bytes = new byte[3];
                    // GetBytes returns the number of bytes copied, here all 3 of the blob.
                    Assert.Equal(3L, reader.GetBytes(11, 0, bytes, 0, 3));
                    Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
                    Assert.Equal(guid, reader.GetGuid(12));
                    Assert.Equal(1234.56m, reader.GetDecimal(13));
                    Assert.Equal(-98765.4321m, reader.GetDecimal(14));
                    Assert.Equal(12.5m, reader.GetDecimal(15));
                    Assert.True(reader.GetBoolean(16));

                    Assert.True(reader.Read());
                    // Starts at ordinal 1 because id is generated and is not null; the column name
                    // is the failure message.
                    for (int k = 1; k < reader.FieldCount; k++)
                        Assert.True(reader.IsDBNull(k), reader.GetName(k));
                    Assert.False(reader.Read());
                }
            }
        }

        /// <summary>
        /// ExecuteNonQuery must total the rows of a multi-statement batch: 1 from the first INSERT
        /// plus 2 from the second gives 3.
        /// </summary>
        [Fact]
        public void NonQueryCountsRowsAndScalarReadsTheFirstValue()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE t(a int)");
                Assert.Equal(3, TempDatabase.Execute(connection, "INSERT INTO t VALUES(1); INSERT INTO t VALUES(2), (3)"));
                // Of a = 1, 2, 3 only 2 and 3 exceed @min = 1, so 2 rows change; the parameter is
                // bound as DbType.Byte, a narrower type than the column.
                var update = new ObbetecCommand("UPDATE t SET a = a + 10 WHERE a > @min", connection);
                update.Parameters.Add(new ObbetecParameter { ParameterName = "min", DbType = DbType.Byte, Value = (byte)1 });
                // CopyTo must copy references, so the copied entry is the same parameter object as
                // the one in the collection.
                var copied = new ObbetecParameter[1];
                update.Parameters.CopyTo(copied, 0);
                Assert.Same(update.Parameters[0], copied[0]);
                Assert.Equal(2, update.ExecuteNonQuery());
                // COUNT(*) comes back as a long, and a query with no row must make ExecuteScalar
                // return null, not DBNull.
                Assert.Equal(3L, new ObbetecCommand("SELECT COUNT(*) FROM t", connection).ExecuteScalar());
                Assert.Null(new ObbetecCommand("SELECT a FROM t WHERE a < 0", connection).ExecuteScalar());
            }
        }

        /// <summary>
        /// The schema table must list columns in select order with their CLR types. IsKey is
        /// compared as the strings True and False, and the computed twice column has DBNull as its
        /// BaseTableName.
        /// </summary>
        [Fact]
        public void ReaderDescribesItsResult()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE items(id INTEGER PRIMARY KEY, name nvarchar(20))");
                TempDatabase.Execute(connection, "INSERT INTO items(name) VALUES('a')");
                using (ObbetecDataReader reader = new ObbetecCommand("SELECT id, name, id * 2 AS twice FROM items", connection).ExecuteReader()) {
                    Assert.True(reader.HasRows);
                    DataTable schema = reader.GetSchemaTable();
                    Assert.Equal(new[] { "id", "name", "twice" }, new[] { schema.Rows[0]["ColumnName"], schema.Rows[1]["ColumnName"], schema.Rows[2]["ColumnName"] });
                    Assert.Equal(typeof(long), schema.Rows[0]["DataType"]);
                    Assert.Equal(typeof(string), schema.Rows[1]["DataType"]);
                    Assert.Equal("True", schema.Rows[0]["IsKey"]);
                    Assert.Equal("False", schema.Rows[1]["IsKey"]);
                    Assert.Equal("items", schema.Rows[1]["BaseTableName"]);
                    Assert.Equal(DBNull.Value, schema.Rows[2]["BaseTableName"]);
                    Assert.True(reader.AllowEdit);
                }
                // An empty result must report HasRows false before any Read.
                using (ObbetecDataReader reader = new ObbetecCommand("SELECT id FROM items WHERE id < 0", connection).ExecuteReader()) {
                    Assert.False(reader.HasRows);
                    Assert.False(reader.Read());
                }
                // A statement with no result, run through ExecuteReader, must still report
                // RecordsAffected, here 1 for the single row.
                using (ObbetecDataReader reader = new ObbetecCommand("UPDATE items SET name = 'b'", connection).ExecuteReader())
                    Assert.Equal(1, reader.RecordsAffected);
            }
        }

        /// <summary>
        /// A missing table must raise ServerException carrying the engine's message; after Close
        /// the same call must throw InvalidOperationException instead.
        /// </summary>
        [Fact]
        public void EngineErrorsArriveAsServerExceptions()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                var error = Assert.Throws<ServerException>(() => TempDatabase.Execute(connection, "SELECT * FROM nowhere"));
                Assert.Contains("no such table: nowhere", error.Message);
                connection.Close();
                Assert.Throws<InvalidOperationException>(() => TempDatabase.Execute(connection, "SELECT 1"));
            }
        }
    }
}
