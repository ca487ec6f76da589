/*
 * Tests the connection's GetSchema collections against a temporary embedded database. The first
 * test builds customers, orders with an index and a foreign key, a quoted table name, a procedure
 * and a table in a second database. It then checks each catalog collection with restriction
 * arrays, where a null entry leaves that position unfiltered. The second test checks the fixed
 * collections and the errors for an unknown collection, too many restrictions and a closed
 * connection.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    public class SchemaTests
    {
        /// <summary>
        /// Reads one column from every row as a string and sorts it, so the assertions do not
        /// depend on the order rows come back in. A DBNull cell becomes an empty string, which is
        /// why the id column's missing default is expected as "" below.
        /// </summary>
        static string[] Column(DataTable table, string name)
        {
            return table.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[name])).OrderBy(value => value).ToArray();
        }

        [Fact]
        public void CatalogCollectionsDescribeTheFolder()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                TempDatabase.Execute(connection, "CREATE TABLE customers(id INTEGER PRIMARY KEY, name nvarchar(40) NOT NULL DEFAULT 'x');" +
                                                 "CREATE TABLE orders(id INTEGER PRIMARY KEY, customer_id int REFERENCES customers(id), total money);" +
                                                 "CREATE INDEX orders_customer ON orders(customer_id);" +
                                                 "CREATE TABLE \"o'brien\"(a int)");
                TempDatabase.Execute(connection, "CREATE PROCEDURE big_orders AS SELECT * FROM orders WHERE total > @least");
                // The archive connection creates old_orders in a separate database named archive,
                // which the Databases and IndexColumns queries below must reach from the main
                // connection.
                using (ObbetecConnection archive = db.Open("Database=archive"))
                    TempDatabase.Execute(archive, "CREATE TABLE old_orders(id int PRIMARY KEY, note text)");

                Assert.Equal(new[] { "archive" }, Column(connection.GetSchema("Databases", new[] { "archive" }), "DATABASE_NAME"));
                Assert.Equal(new[] { "customers", "o'brien", "orders" }, Column(connection.GetSchema("Tables", new[] { "main" }), "TABLE_NAME"));
                // A table name holding a single quote checks that the table-name restriction
                // matches it literally.
                Assert.Equal(new[] { "o'brien" }, Column(connection.GetSchema("Tables", new[] { null, "o'brien" }), "TABLE_NAME"));

                DataTable columns = connection.GetSchema("Columns", new[] { null, "customers" });
                Assert.Equal(new[] { "id", "name" }, Column(columns, "COLUMN_NAME"));
                Assert.Equal(new[] { "nvarchar", "uniqueidentifier" }, Column(columns, "DATA_TYPE"));
                // ORDINAL_POSITION is compared as strings, so the sorted expected values are "1"
                // and "2".
                Assert.Equal(new[] { "1", "2" }, Column(columns, "ORDINAL_POSITION"));
                Assert.Equal(new[] { "", "'x'" }, Column(columns, "COLUMN_DEFAULT"));
                Assert.Equal(new[] { "NO", "YES" }, Column(columns, "IS_NULLABLE"));

                DataTable indexes = connection.GetSchema("Indexes", new[] { null, "orders" });
                Assert.Contains("orders_customer", Column(indexes, "INDEX_NAME"));
                Assert.Equal("True", indexes.Select("INDEX_NAME = 'PK_orders'")[0]["IS_PRIMARY"]);
                Assert.Equal(new[] { "customer_id" }, Column(connection.GetSchema("IndexColumns", new[] { null, null, "orders_customer" }), "COLUMN_NAME"));
                // With the first restriction null, the search reaches old_orders in the archive
                // database, whose only indexed column is its primary key id.
                Assert.Equal(new[] { "id" }, Column(connection.GetSchema("IndexColumns", new[] { null, "old_orders" }), "COLUMN_NAME"));
                Assert.Equal(new[] { "customers" }, Column(connection.GetSchema("ForeignKeys", new[] { null, "orders" }), "REFERENCED_TABLE"));
                Assert.Equal(new[] { "big_orders" }, Column(connection.GetSchema("Procedures", new[] { "main" }), "ROUTINE_NAME"));
                Assert.Equal(new[] { "least" }, Column(connection.GetSchema("ProcedureParameters", new[] { null, "big_orders" }), "PARAMETER_NAME"));
            }
        }

        [Fact]
        public void BuiltInCollectionsAndBadRequests()
        {
            using (var db = new TempDatabase())
            using (ObbetecConnection connection = db.Open()) {
                Assert.Equal(13, connection.GetSchema().Rows.Count);
                Assert.Equal("ObbetecDB", connection.GetSchema("DataSourceInformation").Rows[0]["DataSourceProductName"]);
                Assert.Contains("SELECT", Column(connection.GetSchema("ReservedWords"), "ReservedWord"));
                Assert.Contains("bigint", Column(connection.GetSchema("DataTypes"), "TypeName"));
                // Columns accepts three restrictions, while the first test fills only the first
                // two.
                Assert.Equal(3, connection.GetSchema("Restrictions").Select("CollectionName = 'Columns'").Length);

                Assert.Throws<NotSupportedException>(() => connection.GetSchema("Triggers"));
                // Databases takes a single restriction, so a second entry is rejected.
                Assert.Throws<ArgumentException>(() => connection.GetSchema("Databases", new[] { "main", "extra" }));
                connection.Close();
                Assert.Throws<InvalidOperationException>(() => connection.GetSchema("DataTypes"));
            }
        }
    }
}
