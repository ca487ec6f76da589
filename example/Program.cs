/*
 * Creates an embedded database in the folder named on the command line and then opens a connection
 * whose Data Source is that same folder. It creates a fruit table and inserts three rows through
 * one reused parameterized command. It prints the rows in id order, then prints the row count.
 */
using System;
using Obbetec.Data.GarveDex;

namespace Example
{
    /// <summary>
    /// Creates an embedded database in the folder given, stores a few rows with parameters and
    /// reads them back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly one argument is required; any other count prints usage and exits with code
            // 2.
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: Example FOLDER");
                return 2;
            }
            // The using block disposes the embedded object before the connection is opened on the
            // same folder.
            using (var embedded = new ObbetecEmbedded())
                embedded.Create(args[0]);

            using (var connection = new ObbetecConnection("Data Source=" + args[0])) {
                connection.Open();
                new ObbetecCommand("CREATE TABLE fruit(id INTEGER PRIMARY KEY, name nvarchar(40), price decimal(10,2))", connection).ExecuteNonQuery();

                var insert = new ObbetecCommand("INSERT INTO fruit(name, price) VALUES(@name, @price)", connection);
                string[] names = { "apple", "pear", "plum" };
                decimal[] prices = { 1.25m, 0.80m, 2.10m };
                for (int i = 0; i < names.Length; i++) {
                    // The same command runs once per row, so clearing first leaves only this row's
                    // two values bound.
                    insert.Parameters.Clear();
                    insert.Parameters.Add(new ObbetecParameter("name", names[i]));
                    insert.Parameters.Add(new ObbetecParameter("price", prices[i]));
                    insert.ExecuteNonQuery();
                }

                using (ObbetecDataReader reader = new ObbetecCommand("SELECT id, name, price FROM fruit ORDER BY id", connection).ExecuteReader()) {
                    while (reader.Read())
                        Console.WriteLine("{0} {1} {2}", reader.GetInt64(0), reader.GetString(1), reader.GetDecimal(2));
                }
                // ExecuteScalar reads column 0 of the first row and yields null when the query
                // returns no row.
                Console.WriteLine("{0} rows", new ObbetecCommand("SELECT COUNT(*) FROM fruit", connection).ExecuteScalar());
            }
            return 0;
        }
    }
}
