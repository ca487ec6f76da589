/*
 * Exercises embedded use of the engine. ObbetecEmbedded opens a database folder and hands out
 * connections that share its data, connections can also open directly from a Data Source string,
 * and some opens must fail with ServerException. Each test uses a TempDatabase folder, so a test's
 * state never reaches another test.
 */
using System;
using System.Data;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    public class EmbeddedTests
    {
        /// <summary>
        /// Both connections come from one embedded instance, so a row written through the first
        /// must be visible to the second. After Close, and again after OpenInProcess followed by
        /// Shutdown, CreateConnection must throw.
        /// </summary>
        [Fact]
        public void EmbeddedDatabaseMakesConnections()
        {
            using (var db = new TempDatabase())
            using (var embedded = new ObbetecEmbedded()) {
                embedded.Open(db.Path);
                using (ObbetecConnection first = embedded.CreateConnection())
                using (ObbetecConnection second = embedded.CreateConnection()) {
                    Assert.Equal(ConnectionState.Open, first.State);
                    TempDatabase.Execute(first, "CREATE TABLE t(a int)");
                    TempDatabase.Execute(first, "INSERT INTO t VALUES(5)");
                    Assert.Equal(5, new ObbetecCommand("SELECT a FROM t", second).ExecuteScalar());
                }
                embedded.Close();
                Assert.Throws<ServerException>(() => embedded.CreateConnection());
                embedded.OpenInProcess(db.Path);
                embedded.Shutdown();
                Assert.Throws<ServerException>(() => embedded.CreateConnection());
            }
        }

        /// <summary>
        /// The table is created through one connection and then used through a second one. The data
        /// must therefore persist in the folder between connections, and a closed connection must
        /// open again.
        /// </summary>
        [Fact]
        public void DataSourceConnectionStoresAndReopens()
        {
            using (var db = new TempDatabase()) {
                using (ObbetecConnection connection = db.Open())
                    TempDatabase.Execute(connection, "CREATE TABLE t(a int)");
                using (var connection = new ObbetecConnection(db.ConnectionString + ";UserName=ann")) {
                    connection.Open();
                    connection.Close();
                    Assert.Equal(ConnectionState.Closed, connection.State);
                    connection.Open();
                    Assert.Equal(1, TempDatabase.Execute(connection, "INSERT INTO t VALUES(1)"));
                    string database = null, username = null;
                    // GetDatabase fills both ref arguments: the database name reads main, and the
                    // user name comes from the UserName key.
                    connection.sdkConnection.GetDatabase(ref database, ref username);
                    Assert.Equal(new[] { "main", "ann" }, new[] { database, username });
                    Assert.Contains("SQLite", connection.ServerVersion);
                }
                // Disposing a native connection twice must not throw.
                var native = new CConnectionInternal();
                native.Dispose();
                native.Dispose();
            }
        }

        /// <summary>
        /// A missing subfolder, a folder already held in exclusive mode, and a third connection
        /// past MaxConnections 2 must each fail with ServerException; the failed open leaves the
        /// connection Closed.
        /// </summary>
        [Fact]
        public void OpeningIsRefusedForAMissingFolderALockedOneAndTooManyConnections()
        {
            using (var db = new TempDatabase()) {
                var missing = new ObbetecConnection("Data Source=" + db.Path + "/missing");
                Assert.Throws<ServerException>(() => missing.Open());
                Assert.Equal(ConnectionState.Closed, missing.State);

                // While one exclusive connection is open, both a second exclusive open and a
                // normal open are refused.
                using (ObbetecConnection exclusive = db.Open("Open Mode=exclusive")) {
                    Assert.Throws<ServerException>(() => db.Open("Open Mode=exclusive"));
                    Assert.Throws<ServerException>(() => db.Open());
                }

                using (var embedded = new ObbetecEmbedded { MaxConnections = 2 }) {
                    embedded.Open(db.Path);
                    embedded.CreateConnection();
                    embedded.CreateConnection();
                    Assert.Throws<ServerException>(() => embedded.CreateConnection());
                }
            }
        }
    }
}
