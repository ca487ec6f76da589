/*
 * Exposes Data Source, Port, Initial Catalog, Username and Password as typed properties over the
 * keyword store of DbConnectionStringBuilder. Each getter reads its keyword with TryGetValue and
 * falls back to a default when the keyword is unset. Each setter writes through the indexer, so
 * the value also shows up in ConnectionString. The constructor fills a private Hashtable through
 * the base GetProperties, but none of the properties read that table.
 */
using System;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using System.Data.OleDb;

namespace Obbetec.Data.GarveDex
{
    [DefaultMember("Item")]
    internal class ObbetecConnectionStringBuilder : System.Data.Common.DbConnectionStringBuilder
    {
        private Hashtable _properties;

        public ObbetecConnectionStringBuilder()
        {
            _properties = new Hashtable();

            GetProperties(_properties);
        }

        [Browsable(true)]
        [DisplayName("Data Source")]
        [DefaultValue("")]
        public string DataSource
        {
            get
            {
                object v;

                // TryGetValue leaves v null for a key that was never set, which reads as the empty
                // default.
                TryGetValue("Data Source", out v);

                return (v == null) ? "" : v.ToString();
            }
            set
            {
                // Assigning null through the indexer removes the keyword, so the getter then
                // returns the empty default.
                this["Data Source"] = value;
            }
        }

        [Browsable(true)]
        [DefaultValue(999)]
        [DisplayName("Port")]
        public int Port
        {
            get
            {
                object v;

                // A missing value reads as the declared default of 999.
                TryGetValue("Port", out v);

                // An unset Port comes from ObbetecConnection.DefaultPort(). A stored "5000"
                // converts to 5000, while a non-numeric string makes Convert.ToInt32 throw.
                return (v == null) ? ObbetecConnection.DefaultPort() : Convert.ToInt32(v);
            }
            set
            {
                this["Port"] = value;
            }
        }

        [DisplayName("Initial Catalog")]
        [DefaultValue("")]
        [Browsable(true)]
        public string InitialCatalog
        {
            get
            {
                object v;

                TryGetValue("Initial Catalog", out v);

                // This follows the same rule as Data Source: unset or null reads as "".
                return (v == null) ? "" : v.ToString();
            }
            set
            {
                this["Initial Catalog"] = value;
            }
        }

        [DisplayName("Username")]
        [DefaultValue("")]
        [Browsable(true)]
        public string Username
        {
            get
            {
                object v;

                TryGetValue("Username", out v);

                return (v == null) ? "" : v.ToString();
            }
            set
            {
                this["Username"] = value;
            }
        }

        [Browsable(true)]
        [DisplayName("Password")]
        [DefaultValue("")]
        public string Password
        {
            get
            {
                object v;

                TryGetValue("Password", out v);

                return (v == null) ? "" : v.ToString();
            }
            set
            {
                this["Password"] = value;
            }
        }

    }
}
