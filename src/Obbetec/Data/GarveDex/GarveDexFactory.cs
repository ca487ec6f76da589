using System.Data.OleDb;
using System.Security.Permissions;
using System.ComponentModel;
using System.Data.Common;
using System.Security;
using Microsoft.Win32;

namespace Obbetec.Data.GarveDex
{
    /* Description: -This is implementation of ADO.NET factory class for OBBETEC database.
     */
    public class GarveDexFactory : DbProviderFactory
    {
        /// <summary>
        /// A shared instance for provider lookup; the protected constructor leaves this as the
        /// usual way to get one.
        /// </summary>
        public static GarveDexFactory Instance = new GarveDexFactory();

        protected GarveDexFactory()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new ObbetecConnection();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            // The returned builder starts with no keyword set, so its properties read as their
            // declared defaults.
            return new ObbetecConnectionStringBuilder();
        }

        public override DbCommand CreateCommand()
        {
            return new ObbetecCommand();
        }

        public override DbCommandBuilder CreateCommandBuilder()
        {
            return new ObbetecDbCommandBuilder();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new ObbetecDataAdapter();
        }

        public override DbParameter CreateParameter()
        {
            return new ObbetecParameter();
        }
    };

}
