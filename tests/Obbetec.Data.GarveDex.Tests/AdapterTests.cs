/*
 * Exercises ObbetecDataAdapter against a scratch database. Fill loads rows into DataTables and
 * DataSets, Update writes inserted, edited and deleted rows back, and ObbetecDbCommandBuilder
 * supplies write commands. Each test creates its table through Items or directly, then reads the
 * stored rows back through Rows, so the assertions compare what actually reached the database and
 * not only the in-memory table. A table without a primary key is expected to make Update throw
 * instead of writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Runs a query and flattens each row to its values joined with '|'. A DBNull value turns
        /// into an empty field, so a row 1, apple, 9, null picture, 1, 9.99 money reads as
        /// 1|apple|9||1|9.9900.
        /// </summary>
        static List<string> Rows(ObbetecConnection connection, string sql)
        {
            var rows = new List<string>();
            using (ObbetecDataReader reader = new ObbetecCommand(sql, connection).ExecuteReader()) {
                while (reader.Read()) {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(string.Join("|", values));
                }
            }
            return rows;
        }

        /// <summary>
        /// Opens a connection on the temporary database and creates items with two rows, apple as
        /// id 1 and pear as id 2. qty and cost are NOT NULL with defaults 1 and 9.99, so inserts
        /// that omit them must pick up those defaults. The caller owns and disposes the returned
        /// connection.
        /// </summary>
        static ObbetecConnection Items(TempDatabase db)
        {
            ObbetecConnection connection = db.Open();
            TempDatabase.Execute(connection, "CREATE TABLE items(id INTEGER PRIMARY KEY, name nvarchar(20), price double, picture blob, qty int NOT NULL DEFAULT 1, cost money NOT NULL DEFAULT 9.99)");
            TempDatabase.Execute(connection, "INSERT INTO items(name, price) VALUES('apple', 1.5), ('pear', 2.5)");
            return connection;
        }

        /// <summary>
        /// twice is computed and has no base column, so Fill must mark it read-only while plain
        /// columns stay editable; pear's price 2.5 doubles to 5.0.
        /// </summary>
        [Fact]
        public void FillMarksExpressionsReadOnlyAndCopiesTheReadersFlags()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = Items(db)) {
                var adapter = new ObbetecDataAdapter("SELECT id, name, price * 2 AS twice FROM items ORDER BY id", connection);
                var table = new DataTable();
                Assert.Equal(2, adapter.Fill(table));
                Assert.Equal("pear", table.Rows[1]["name"]);
                Assert.Equal(5.0, table.Rows[1]["twice"]);
                Assert.True(table.Columns["twice"].ReadOnly);
                Assert.False(table.Columns["name"].ReadOnly);
                // The default view must allow adding, editing and deleting rows after Fill.
                Assert.True(table.DefaultView.AllowNew && table.DefaultView.AllowEdit && table.DefaultView.AllowDelete);

                // Filling a DataSet with no table name puts the rows in a new table named Table
                // and leaves the existing table other alone; naming items creates another table
                // that also keeps the read-only flag.
                var set = new DataSet();
                set.Tables.Add("other");
                adapter.Fill(set);
                Assert.Equal(2, set.Tables["Table"].Rows.Count);
                Assert.True(set.Tables["Table"].Columns["twice"].ReadOnly);
                adapter.Fill(set, "items");
                Assert.True(set.Tables["items"].Columns["twice"].ReadOnly);
            }
        }

        /// <summary>
        /// No insert, update or delete command is set, so Update must derive them from the select
        /// over the keyed items table. The events must come in updating/updated pairs, one pair per
        /// changed row, in row order.
        /// </summary>
        [Fact]
        public void UpdateInsertsEditsAndDeletesWithEvents()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = Items(db)) {
                var adapter = new ObbetecDataAdapter("SELECT id, name, price, picture, qty, cost FROM items", connection);
                var heard = new List<string>();
                adapter.RowUpdating += (sender, e) => heard.Add("updating " + e.StatementType);
                adapter.RowUpdated += (sender, e) => heard.Add("updated " + e.StatementType);
                var table = new DataTable();
                adapter.Fill(table);

                // A null id leaves the key to the database. After Update the row must hold the
                // generated id 3 and the defaults qty 1 and cost 9.99, so Update has to refresh
                // the inserted row with what was stored.
                DataRow plum = table.Rows.Add(null, "plum", 3.5);
                table.Rows.Add(null, "fig", 4.5);
                Assert.Equal(2, adapter.Update(table));
                Assert.Equal(3L, plum["id"]);
                Assert.Equal(1, plum["qty"]);
                Assert.Equal(9.99m, plum["cost"]);
                Assert.Equal(4L, table.Rows[3]["id"]);

                // One edit and one delete give 2 affected rows: pear (id 2) is removed, and
                // apple's price 9.0 shows as 9 in the joined check below.
                table.Rows[0]["price"] = 9.0;
                table.Rows[1].Delete();
                Assert.Equal(2, adapter.Update(table));

                Assert.Equal(new[] { "1|apple|9||1|9.9900", "3|plum|3.5||1|9.9900", "4|fig|4.5||1|9.9900" }, Rows(connection, "SELECT * FROM items ORDER BY id"));
                Assert.Equal(new[] { "updating Insert", "updated Insert", "updating Insert", "updated Insert",
                                     "updating Update", "updated Update", "updating Delete", "updated Delete" }, heard);

                // After SelectCommand is swapped to tags, Update must write to tags, which shows
                // that the write commands follow the new select.
                TempDatabase.Execute(connection, "CREATE TABLE tags(id INTEGER PRIMARY KEY, label nvarchar(20))");
                adapter.SelectCommand = new ObbetecCommand("SELECT id, label FROM tags", connection);
                var tags = new DataTable();
                adapter.Fill(tags);
                tags.Rows.Add(null, "fresh");
                Assert.Equal(1, adapter.Update(tags));
                Assert.Equal(new[] { "1|fresh" }, Rows(connection, "SELECT * FROM tags"));

                // Disposing the adapter must also dispose the command it generated, seen through
                // UpdateCommand's Disposed event.
                bool disposed = false;
                adapter.UpdateCommand.Disposed += (sender, e) => disposed = true;
                adapter.Dispose();
                Assert.True(disposed);
            }
        }

        /// <summary>
        /// heap has no primary key, so no write command can be derived, and Update must throw
        /// InvalidOperationException naming InsertCommand. A command builder is attached and
        /// disposed before Fill, and Update must still refuse afterwards.
        /// </summary>
        [Fact]
        public void UpdateRefusesATableWithoutPrimaryKey()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE heap(name nvarchar(20))");
                var adapter = new ObbetecDataAdapter("SELECT name FROM heap", connection);
                new ObbetecDbCommandBuilder(adapter).Dispose();
                var table = new DataTable();
                adapter.Fill(table);
                table.Rows.Add("x");
                Assert.Contains("InsertCommand", Assert.Throws<InvalidOperationException>(() => adapter.Update(table)).Message);
            }
        }

        /// <summary>
        /// Commands taken from the builder and assigned explicitly must behave like generated ones:
        /// one insert, one edit and one delete add up to 3.
        /// </summary>
        [Fact]
        public void DbCommandBuilderCommandsApplyThroughAnAdapter()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = Items(db)) {
                var adapter = new ObbetecDataAdapter("SELECT id, name, price FROM items", connection);
                var builder = new ObbetecDbCommandBuilder(adapter);
                adapter.InsertCommand = builder.GetInsertCommand();
                adapter.UpdateCommand = builder.GetUpdateCommand();
                adapter.DeleteCommand = builder.GetDeleteCommand();
                var table = new DataTable();
                adapter.Fill(table);

                // kiwi keeps its explicit id 7. The select lists only id, name and price, so the
                // qty 1 and cost 9.9900 in the check come from the column defaults.
                table.Rows.Add(7L, "kiwi", 0.5);
                table.Rows[0]["name"] = "green apple";
                table.Rows[1].Delete();
                Assert.Equal(3, adapter.Update(table));
                Assert.Equal(new[] { "1|green apple|1.5||1|9.9900", "7|kiwi|0.5||1|9.9900" }, Rows(connection, "SELECT * FROM items ORDER BY id"));
            }
        }
    }
}
