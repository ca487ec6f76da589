/*
 * Runs one server process for the whole test class and opens TCP connections to it on loopback.
 * ServerFixture picks a free port, starts the server with that port and a new folder, and blocks
 * until the server reports that it is listening. xUnit hands the same fixture to every ServerTests
 * instance, so tables created by one test stay visible to the others. The tests check that two
 * connections see the same data, that a port with no listener fails to open, and that Language can
 * be set only while the connection is open.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    /// <summary>
    /// Runs the stand-in server on a free loopback port with a temporary folder.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly int Port = FreePort();
        readonly string folder = Path.Combine(Path.GetTempPath(), "garvedex-server-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public ServerFixture()
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obbetec-server"), Port + " " + folder);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            // The server prints its first line once it listens.
            server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose an unused port, which is read back
        /// and released so that the server or the refused-connection test can use it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The process is killed and awaited before its folder is removed, so the server has exited
        /// by the time the directory is deleted.
        /// </summary>
        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        ObbetecConnection Connect()
        {
            // Priority=5 is the value the reader reports back as QueryStartPriority and
            // QueryEndPriority in the sharing test.
            var connection = new ObbetecConnection("Host=127.0.0.1;Port=" + server.Port + ";Priority=5");
            connection.Open();
            return connection;
        }

        [Fact]
        public void ConnectionsShareTheServersDatabase()
        {
            using (ObbetecConnection first = Connect())
            using (ObbetecConnection second = Connect()) {
                Assert.Equal(ConnectionState.Open, first.State);
                Assert.Contains("SQLite", first.ServerVersion);
                TempDatabase.Execute(first, "CREATE TABLE shared(a nvarchar(10))");
                TempDatabase.Execute(first, "INSERT INTO shared VALUES('hello')");
                using (ObbetecDataReader reader = new ObbetecCommand("SELECT a FROM shared", second).ExecuteReader()) {
                    Assert.True(reader.Read());
                    Assert.Equal("hello", reader.GetString(0));
                    Assert.Equal(5, reader.QueryStartPriority);
                    Assert.Equal(5, reader.QueryEndPriority);
                }
            }
        }

        [Fact]
        public void APortWithoutServerIsRefused()
        {
            // A port just released by FreePort has no listener, so Open raises ServerException and
            // the connection stays Closed.
            var connection = new ObbetecConnection("Host=127.0.0.1;Port=" + ServerFixture.FreePort());
            Assert.Throws<ServerException>(() => connection.Open());
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void LanguageIsSetOnlyOnAnOpenConnection()
        {
            using (ObbetecConnection connection = Connect()) {
                connection.Language = ConnectionLanguage.DQL;
                Assert.Equal(ConnectionLanguage.DQL, connection.Language);
                connection.Close();
                Assert.Throws<InvalidOperationException>(() => connection.Language = ConnectionLanguage.SQL);
            }
        }
    }
}
