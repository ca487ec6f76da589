/*
 * Checks how connection strings turn into ObbetecConnection properties and how
 * ObbetecConnectionStringBuilder builds them, and that GarveDexFactory creates the provider's own
 * types. Server-style keys give a connection that is not embedded, while Data Source gives an
 * embedded one whose path is that source. Malformed strings must throw InvalidConnectionString as
 * soon as the connection is constructed.
 */
using System;
using System.Data;
using Xunit;

namespace Obbetec.Data.GarveDex.Tests
{
    public class ConnectionStringTests
    {
        [Fact]
        public void FactoryMakesEachProviderObject()
        {
            GarveDexFactory factory = GarveDexFactory.Instance;
            Assert.IsType<ObbetecConnection>(factory.CreateConnection());
            Assert.IsType<ObbetecCommand>(factory.CreateCommand());
            Assert.IsType<ObbetecParameter>(factory.CreateParameter());
            Assert.IsType<ObbetecDataAdapter>(factory.CreateDataAdapter());
            Assert.IsType<ObbetecDbCommandBuilder>(factory.CreateCommandBuilder());
            Assert.IsType<ObbetecConnectionStringBuilder>(factory.CreateConnectionStringBuilder());
        }

        /// <summary>
        /// Each key must land on its property. The password a=b must keep everything after the
        /// first '=', so a value may itself contain '='.
        /// </summary>
        [Fact]
        public void EveryKeyReachesTheConnection()
        {
            var server = new ObbetecConnection("Server=db1; Port=1234; Instance=2; Initial Catalog=shop; UserName=ann; Password=a=b; Priority=7; Protocol=2");
            Assert.Equal("db1", server.DataSource);
            Assert.Equal(1234, server.Port);
            Assert.Equal(2, server.Instance);
            Assert.Equal("shop", server.Database);
            Assert.Equal("ann", server.Username);
            Assert.Equal("a=b", server.Password);
            Assert.Equal(7, server.Priority);
            Assert.False(server.IsEmbedded);
            Assert.Equal(ConnectionState.Closed, server.State);

            // Data Source makes the connection embedded, and Integrated Security passes its value
            // as the user name. Trusted_Connection=True must give SSPI despite the surrounding
            // spaces, and with no Port key the port is 999.
            var embedded = new ObbetecConnection("Data Source=/data/db;Database=x;Max Buffer Size=80000;Max Pages=0;Max Connections=0;Max Locks=9;Open Mode=Exclusive;Integrated Security=sspi");
            Assert.True(embedded.IsEmbedded);
            Assert.Equal("/data/db", embedded.EmbeddedDBPath);
            Assert.Equal("sspi", embedded.Username);
            Assert.Equal(999, embedded.Port);
            Assert.Equal("SSPI", new ObbetecConnection("Data Source=/data/db;Trusted_Connection= True ").Username);
        }

        /// <summary>
        /// Refused inputs: an unknown key, a non-numeric port, and text with no '='.
        /// </summary>
        [Theory]
        [InlineData("Colour=red")]
        [InlineData("Port=abc")]
        [InlineData("no pair here")]
        public void BadConnectionStringsAreRefused(string connectionString)
        {
            Assert.Throws<ObbetecConnection.InvalidConnectionString>(() => new ObbetecConnection(connectionString));
        }

        /// <summary>
        /// With neither Server nor Data Source, Open must throw and leave the state Closed.
        /// </summary>
        [Fact]
        public void OpenWithoutHostIsRefused()
        {
            using (var connection = new ObbetecConnection("Database=shop"))
            {
                Assert.Throws<InvalidOperationException>(() => connection.Open());
                Assert.Equal(ConnectionState.Closed, connection.State);
            }
        }

        /// <summary>
        /// A new builder starts with empty strings and port 999. Its ConnectionString must parse
        /// back both into another builder and into a connection, where DataSource becomes the
        /// embedded path.
        /// </summary>
        [Fact]
        public void BuilderStartsAtItsDefaultsAndRoundTrips()
        {
            var builder = (ObbetecConnectionStringBuilder)GarveDexFactory.Instance.CreateConnectionStringBuilder();
            Assert.Equal("", builder.DataSource);
            Assert.Equal("", builder.InitialCatalog);
            Assert.Equal("", builder.Username);
            Assert.Equal("", builder.Password);
            Assert.Equal(999, builder.Port);

            builder.DataSource = "/data/db";
            builder.Port = 1000;
            builder.InitialCatalog = "shop";
            builder.Username = "ann";
            builder.Password = "secret";
            var copy = new ObbetecConnectionStringBuilder { ConnectionString = builder.ConnectionString };
            Assert.Equal(1000, copy.Port);
            Assert.Equal("secret", copy.Password);

            var connection = new ObbetecConnection(builder.ConnectionString);
            Assert.Equal("/data/db", connection.EmbeddedDBPath);
            Assert.Equal(1000, connection.Port);
            Assert.Equal("shop", connection.Database);
            Assert.Equal("ann", connection.Username);
        }
    }
}
