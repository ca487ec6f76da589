/*
 * Implements an ADO.NET DbConnection that parses a semicolon-separated key=value connection string
 * into server, database, credential and embedded-database settings. It then opens either a remote
 * server connection or an embedded database through a reference-counted CConnectionInternal held
 * in sdkConnection. The ConnectionString setter is the only way into parsing: it resets the
 * fields, rebuilds sdkConnection and parses the new string, so it is allowed only while State is
 * Closed. Close and Dispose release sdkConnection and set it to null, which makes State report
 * Closed; a later Open builds a fresh one. GetSchema answers the standard metadata collections
 * from in-memory tables and the catalog collections by querying system tables. ApplyRestrictions
 * turns restriction arrays into WHERE conditions, using the Restrictions table as its map.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// The live connection state is held in sdkConnection. The fields below only hold parsed
    /// settings, which are read when Open, the SetDatabase calls or the metadata queries need them.
    /// </summary>
    public class ObbetecConnection : DbConnection
    {
        /// <summary>
        /// Server priority. Init sets it to 100, and the 'priority' key can override it. The key's
        /// value is cast to ushort, so priority=70000 wraps to 4464. The field is public and also
        /// exposed through Priority, and both write the same storage.
        /// </summary>
        public UInt16 priority; 
        /// <summary>
        /// Public field that Database exposes read-only. It is written by ChangeDatabase and by the
        /// 'database' or 'initial catalog' keys, and the SetDatabase calls pass it to the native
        /// connection.
        /// </summary>
        public string database;
        /// <summary>
        /// Set by the 'UserName' or 'Integrated Security' keys, or set to SSPI when
        /// Trusted_Connection=true. ResetConnectionParameters does not clear it, so a value from an
        /// earlier connection string survives a new string that lacks these keys.
        /// </summary>
        public string username;
        /// <summary>
        /// Set only by the 'Password' key or the Password property. Like username, it keeps its
        /// value across a reset.
        /// </summary>
        public string password;
        
        /// <summary>
        /// The raw string last assigned through ConnectionString, kept as given even when parsing
        /// it afterwards threw.
        /// </summary>
        private string connectionString;
        
        /// <summary>
        /// Server name from the 'host' or 'server' key. Reset makes it an empty string, and Open
        /// refuses to use the server path while it is empty.
        /// </summary>
        private string host;
        /// <summary>
        /// Defaults to 999 through DefaultPort unless a 'port' key sets it.
        /// </summary>
        private int port;
        /// <summary>
        /// Defaults to -1 through AutoInstance unless an 'instance' key sets it. It is passed
        /// unchanged to Connect.
        /// </summary>
        private int instance;
        /// <summary>
        /// Holds only 1 or 2: SetProtocol keeps 2 and turns any other number into 1. Reset sets 1.
        /// </summary>
        private int protocol;
        /// <summary>
        /// Init sets it to -1, and ConnectionTimeout returns it unchanged.
        /// </summary>
        private int timeout;
        
        /// <summary>
        /// A non-null value selects the embedded branch of Open and makes IsEmbedded true. The
        /// 'data source' key sets it, and reset puts it back to null.
        /// </summary>
        private string embdb_path;
        /// <summary>
        /// Page count for the embedded engine, default 3000. The Max Buffer Size and Max Pages keys
        /// never store less than 3000 or zero here.
        /// </summary>
        private int embdb_pages;
        /// <summary>
        /// Embedded connection limit, default 8. 'Max Connections=0' stores 1 instead of 0.
        /// </summary>
        private int embdb_conn;
        /// <summary>
        /// Embedded lock limit, default 1000000. It is the only embedded setting that parsing can
        /// set to 0, and Open leaves the engine's own limit in place when it is 0.
        /// </summary>
        private int embdb_locks;
        /// <summary>
        /// 0 opens the embedded database through Open (shared), 1 through OpenInProcess
        /// (exclusive). Only 'Open Mode=exclusive', in any letter case, gives 1.
        /// </summary>
        private int embdb_mode;
        
        /// <summary>
        /// The last language passed successfully to SetLanguage. Init sets SQL without any native
        /// call.
        /// </summary>
        private ConnectionLanguage language;

        /// <summary>
        /// Reference-counted native connection. It is null after Close or Dispose, and
        /// ResetConnectionParameters and Open each put a new object here.
        /// </summary>
        internal CConnectionInternal sdkConnection;

        #region КОНСТРУКТОРЫ

        /// <param name="connectionString">Provider-specific connection string</param>
        public ObbetecConnection (string connectionString)
        {
            // Parsing can throw InvalidConnectionString or an exception from Convert. The catch
            // calls the base Dispose directly, so this class's own Dispose override, with its
            // release of sdkConnection, does not run here. The original exception is then
            // rethrown.
            try{
                Init (connectionString);
            }
            catch{
                base.Dispose (true);
                throw;
            }

        }

        public ObbetecConnection ()
        {
            // An empty string parses without error, because only a non-blank string with no
            // recognized key throws. Host stays empty, so Open fails until a ConnectionString with
            // a host or data source is set.
            try{
                Init (String.Empty);
            }
            catch{
                base.Dispose (true);
                throw;
            }
        }

        #endregion

        #region ДЕСТРУКТОРЫ

        /*Синхронное освобождение ресурсов от управляемого кода */
        private void ManagedDispose ()
        {
            // Releases the native connection, then tells the GC to skip the finalizer, since
            // nothing is left for it to free.
            ManagedDisposeWithoutGC ();
            GC.SuppressFinalize (this);
        }
        
        /* Синхронное освобождение ресурсов только от управляемого кода 
         * NOTE:
         * Вызывается в деструкторе при удалении неподключенного к серверу класса.
         */
        private void ManagedDisposeWithoutGC ()
        {
            // The field is copied to a local first, so the null check and Release act on the same
            // object. Setting the field to null afterwards makes State report Closed and lets Open
            // build a new connection. It also means a second Close finds null and does nothing
            // instead of calling Release again.
            CConnectionInternal conn = sdkConnection;
            if (conn != null){
                conn.Release ();
                sdkConnection = null;
            }
        }

        #endregion

        #region СВОЙСТВА КЛАССА

        public override string ServerVersion 
        { 
            get {
                // Asks the native connection for its version string. This needs sdkConnection to
                // be non-null, which holds after construction or Open but not after Close.
                return sdkConnection.GetVersion ();
            }
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                // Changing settings under a live connection is refused. State reads Closed when
                // sdkConnection is null, which is the case during construction, so Init can assign
                // the first string.
                if (State != ConnectionState.Closed){
                    throw new InvalidOperationException (
                        String.Format ("Setting the ConnectionString property is not allowed while the connection is {0}", 
                                       State));
                }
                // The raw string is stored first because ParseConnectionString reads the field.
                // The reset comes before parsing so that keys missing from the new string fall
                // back to defaults instead of keeping old values. If parsing throws, the new
                // string stays stored, and fields set by the segments before the failure keep
                // their values.
                connectionString = value;
                ResetConnectionParameters ();
                ParseConnectionString ();
            }
        }

        public override string DataSource
        {
            // Returns the host value, not EmbeddedDBPath, even for an embedded connection.
            get { return Host; }
        }

        /// <summary>
        /// Setting Priority does not contact the server. Open's Connect call and the SetDatabase
        /// calls in GetExecutionPlan, ExportData and ImportData read the value when they run.
        /// </summary>
        public virtual ushort Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        public override string Database
        {
            // Reflects the last ChangeDatabase call or the parsed key, not anything the server
            // reports.
            get { return database; }
        }

        /// <summary>
        /// Writes the field only. Within this class the value reaches the server at the next
        /// SetDatabase call.
        /// </summary>
        public virtual string Username
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// Like Username, it is passed on only at the next SetDatabase call within this class.
        /// </summary>
        public virtual string Password
        {
            get { return password; }
            set { password = value; }
        }

        public override ConnectionState State 
        { 
            get {
                // Reads the field once, so the null check and the state read use the same object.
                // A released connection reports Closed.
                CConnectionInternal sc = sdkConnection;
                return (sc != null) ? sc.state : ConnectionState.Closed;
            }
        }

        public override int ConnectionTimeout 
        { 
            // Always the value Init set, since no connection-string key changes timeout.
            get { return timeout; }
        }

        public virtual ConnectionLanguage Language
        {
            get { return language; }
            set 
            {
                // Requires Open. The field is updated only after SetLanguage returns, so if the
                // native call throws the old value is kept. The cast passes the enum's numeric
                // value unchanged to CONNECTION_LANG.
                if (State != ConnectionState.Open)
                    throw new InvalidOperationException ("The connection must be open.");

                sdkConnection.SetLanguage ((CONNECTION_LANG)value);
                language = value; 
            }
        }

        public virtual bool IsEmbedded
        {
            // The result is marshalled as a one-byte boolean. It is true once a 'data source' key
            // was parsed, even when its value was empty.
            [return: MarshalAs( UnmanagedType.U1 )]
            get { return embdb_path != null; }
        }

        public virtual string EmbeddedDBPath
        {
            get { return embdb_path; }
        }
        
        public virtual string Host
        {
            // An empty string, never null, after a reset unless a host or server key sets it.
            get { return host; }
        }

        public virtual int Port
        {
            get { return port; }
        }

        public virtual int Instance
        {
            get { return instance; }
        }

        #endregion

        #region МЕТОДЫ

        #region public

        /// <summary>
        /// Dispatches on the collection name, compared case-insensitively. The five standard
        /// collections are built in memory. The others build a SELECT over the system catalog
        /// tables, let ApplyRestrictions append a WHERE clause, and fill result through an adapter
        /// bound to this connection. Any other name throws NotSupportedException.
        /// </summary>
        public override DataTable GetSchema(string collectionName, string[] restrictionValues) 
        {
            // Only Closed is rejected, so even the in-memory collections, which run no query, need
            // a connection that is not closed.
            if (State == ConnectionState.Closed) {
                throw new InvalidOperationException("The connection is closed.");
            }

            ObbetecDataAdapter dataAdapter;
            // The query-based branches fill a table named after the requested collection. The
            // in-memory branches replace it with the unnamed table their builder returns.
            DataTable result = new DataTable(collectionName);
            dataAdapter = new ObbetecDataAdapter ("", this);
            if (collectionName.Equals(DbMetaDataCollectionNames.MetaDataCollections, StringComparison.OrdinalIgnoreCase)){
                result = GetMetaDataCollectionsSchema(); 
            }
            else if (collectionName.Equals(DbMetaDataCollectionNames.DataSourceInformation, StringComparison.OrdinalIgnoreCase)) {
                result = GetDataSourceInformationSchema(); 
            }
            else if (collectionName.Equals(DbMetaDataCollectionNames.ReservedWords, StringComparison.OrdinalIgnoreCase)) {
                result = GetReservedWordsSchema(); 
            }
            else if (collectionName.Equals(DbMetaDataCollectionNames.DataTypes, StringComparison.OrdinalIgnoreCase)) {
                result = GetDataTypesSchema(); 
            }
            else if (collectionName.Equals(DbMetaDataCollectionNames.Restrictions, StringComparison.OrdinalIgnoreCase)) {
                result = GetRestrictionsSchema(); 
            }
            else if (collectionName.Equals("Databases", StringComparison.OrdinalIgnoreCase)) {
                string commandText;
                // Lists catalogs by name and id. The one restriction compares against d.name, per
                // the Restrictions table.
                commandText = @"" + 
                    @"SELECT" + 
                    @"   d.name AS [DATABASE_NAME]," + 
                    @"   d.id AS [DBID]" +
                    @" FROM system.syscatalogs d";

                // Databases has no fixed filter, so a WHERE appears only when a name is given. For
                // example, {"main"} gives "... FROM system.syscatalogs d WHERE d.name = 'main'".
                ApplyRestrictions("Databases", restrictionValues, "", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill (result);
            }
            else if (collectionName.Equals("Tables", StringComparison.OrdinalIgnoreCase)) {
                string commandText;
                // Restriction order is catalog, then table name. The aliases d and t must match
                // the RestrictionDefault values d.name and t.name.
                commandText = @""+
                    @"SELECT" +
                    @"   d.name AS [TABLE_CATALOG]," +
                    @"   t.name AS [TABLE_NAME]" +
                    @" FROM system.systables t" +
                    @"   JOIN system.syscatalogs d ON d.id = t.catalog_id";

                // Tables with data_provider_id 3 are always left out, and restrictions follow with
                // AND. For example, {"main", null} gives "WHERE t.data_provider_id != 3 AND d.name
                // = 'main'".
                ApplyRestrictions("Tables", restrictionValues, "t.data_provider_id != 3", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill (result);
            }
            else if (collectionName.Equals("Columns", StringComparison.OrdinalIgnoreCase)) {
                string commandText;
                // c.position is zero-based, so the +1 gives the first column ORDINAL_POSITION 1.
                // The CASE maps type codes to the same names and codes listed in
                // GetDataTypesSchema; a code absent from the CASE yields NULL in DATA_TYPE, so
                // both lists must change together. Length, precision and character-set columns are
                // fixed 0 or empty values.
                commandText = @""+
                    @"SELECT" +
                    @"   d.name AS [TABLE_CATALOG]," +
                    @"   '' AS [TABLE_SCHEMA]," + 
                    @"   t.name AS [TABLE_NAME]," +
                    @"   c.name AS [COLUMN_NAME]," +
                    @"   CONVERT(c.position, INT) + 1 AS [ORDINAL_POSITION]," +
                    @"   c.default AS [COLUMN_DEFAULT]," +
                    @"   CASE c.type WHEN 2 THEN 'smallint' WHEN 3 THEN 'int' WHEN 32769 THEN 'bigint' WHEN 32768 THEN 'uniqueidentifier' WHEN 5 THEN 'double' WHEN 4 THEN 'float' WHEN 7 THEN 'datetime' WHEN 8 THEN 'varchar' WHEN 32770 THEN 'text' WHEN 25 THEN 'nvarchar' WHEN 32772 THEN 'ntext' WHEN 32771 THEN 'blob' WHEN 72 THEN 'guid' WHEN 1 THEN 'null' WHEN 2048 THEN 'decimal' WHEN 100 THEN 'smallmoney' WHEN 101 THEN 'money' WHEN 102 THEN 'bit' END AS [DATA_TYPE]," +
                    @"   CASE c.nullable WHEN 0 THEN 'NO' WHEN 1 THEN 'YES' END AS [IS_NULLABLE]," +
                    @"   c.comment AS [COLUMN_COMMENT]," +
                    @"   0 AS [CHARACTER_MAXIMUM_LENGTH]," + 
                    @"   0 AS [CHARACTER_OCTET_LENGTH]," +
                    @"   0 AS [NUMERIC_PRECISION]," +
                    @"   0 AS [NUMERIC_PRECISION_RADIX]," + 
                    @"   0 AS [NUMERIC_SCALE]," + 
                    @"   0 AS [DATETIME_PRECISION]," +
                    @"   '' AS [CARACTER_SET_CATALOG]," +
                    @"   '' AS [CARACTER_SET_SCHEMA]," + 
                    @"   '' AS [CARACTER_SET_NAME]," + 
                    @"   '' AS [COLLATION_CATALOG]"+
                    @" FROM system.syscolumns c" +
                    @"   JOIN system.systables t ON t.id = c.table_id" +
                    @"   JOIN system.syscatalogs d ON d.id = t.catalog_id";

                // Restriction order is catalog, table, column name, matching the
                // t.data_provider_id filter used for Tables.
                ApplyRestrictions("Columns", restrictionValues, "t.data_provider_id != 3", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill (result);
            }
            else if (collectionName.Equals ("Indexes", StringComparison.OrdinalIgnoreCase)) {
                string commandText;
                // Both CONSTRAINT_NAME and INDEX_NAME carry i.name. IS_PRIMARY is 'True' only for
                // the index whose id is 0.
                commandText = @"" +
                    @"SELECT" +
                    @"   d.name AS [TABLE_CATALOG]," +
                    @"   '' AS [TABLE_SCHEMA]," +
                    @"   t.name AS [TABLE_NAME]," +
                    @"   d.name AS [CONSTRAINT_CATALOG]," +
                    @"   '' AS [CONSTRAINT_SCHEMA]," +
                    @"   i.name AS [CONSTRAINT_NAME]," +
                    @"   i.name AS [INDEX_NAME]," +
                    @"   CASE i.unique WHEN 1 THEN 'True' WHEN 0 THEN 'False' END AS [IS_UNIQUE]," +
                    @"   CASE i.id WHEN 0 THEN 'True' ELSE 'False' END AS [IS_PRIMARY]" +
                    @" FROM system.sysindexes i" +
                    @"   JOIN system.systables t ON i.table_id = t.id" +
                    @"   JOIN system.syscatalogs d ON t.catalog_id = d.id";

                // Rows named HEAP_TABLE_TYPE are always excluded. Restriction order is catalog,
                // table, index name.
                ApplyRestrictions("Indexes", restrictionValues, "i.name != 'HEAP_TABLE_TYPE'", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill (result);
            }
            else if (collectionName.Equals ("IndexColumns", StringComparison.OrdinalIgnoreCase)) {
                // Handled separately because each index's column list must be split out of its
                // keys string and looked up column by column.
                result = GetIndexColumnsSchema (restrictionValues);
            }
            else if (collectionName.Equals ("ForeignKeys", StringComparison.OrdinalIgnoreCase)) {
                string commandText;
                // The referenced table is found by matching its creation_stamp_id, not its id,
                // against the index's ref_table_id.
                commandText = @"" +
                    @"SELECT"+
                    @"   d.name AS [CATALOG_NAME]," +
                    @"   t.name AS [TABLE_NAME]," +
                    @"   i.name AS [CONSTRAINT_NAME]," +
                    @"   rt.name AS [REFERENCED_TABLE]" +
                    @" FROM system.sysindexes i" +
                    @"   JOIN system.systables t ON t.id = i.table_id" + 
                    @"   JOIN system.syscatalogs d ON t.catalog_id = d.id" + 
                    @"   JOIN system.systables rt ON rt.creation_stamp_id = i.ref_table_id";

                // Only indexes whose ref_table_id is not -1 are reported as foreign keys.
                ApplyRestrictions("ForeignKeys", restrictionValues, "i.ref_table_id != -1", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill (result);
            }
            else if (collectionName.Equals ("Procedures", StringComparison.OrdinalIgnoreCase)) {
                string commandText;
                // Restriction order is catalog, then procedure name, matched against d.name and
                // p.name.
                commandText = @"" + 
                    @"SELECT" +
                    @"   d.name AS [ROUTINE_CATALOG]," +
                    @"   p.name AS [ROUTINE_NAME]" +
                    @" FROM system.sysprocedures p" +
                    @"   JOIN system.syscatalogs d ON p.catalog_id = d.id";

                ApplyRestrictions("Procedures", restrictionValues, "", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill (result);
            }
            else if (collectionName.Equals ("ProcedureParameters", StringComparison.OrdinalIgnoreCase)) {
                string commandText;
                // Parameters are stored in syscolumns and linked to their procedure through
                // table_id = proc_id. Positions are shifted to start at 1, and types are decoded
                // with the same CASE as in Columns.
                commandText = @"" +
                    @"SELECT" +
                    @"   d.name AS [PROCEDURE_CATALOG]," +
                    @"   '' AS [PROCEDURE_SCHEMA]," +
                    @"   p.name AS [PROCEDURE_NAME]," +
                    @"   c.name AS [PARAMETER_NAME]," +
                    @"   CONVERT(c.position, INT) + 1 AS [ORDINAL_POSITION]," +
                    @"   CASE c.type WHEN 2 THEN 'smallint' WHEN 3 THEN 'int' WHEN 32769 THEN 'bigint' WHEN 32768 THEN 'uniqueidentifier' WHEN 5 THEN 'double' WHEN 4 THEN 'float' WHEN 7 THEN 'datetime' WHEN 8 THEN 'varchar' WHEN 32770 THEN 'text' WHEN 25 THEN 'nvarchar' WHEN 32772 THEN 'ntext' WHEN 32771 THEN 'blob' WHEN 72 THEN 'guid' WHEN 1 THEN 'null' WHEN 2048 THEN 'decimal' WHEN 100 THEN 'smallmoney' WHEN 101 THEN 'money' WHEN 102 THEN 'bit' END AS [DATA_TYPE]" + 
                    @" FROM system.syscolumns c" +
                    @"   JOIN system.sysprocedures p ON p.proc_id = c.table_id" +
                    @"   JOIN system.syscatalogs d ON d.id = p.catalog_id";
                
                ApplyRestrictions("ProcedureParameters", restrictionValues, "", ref commandText);
                dataAdapter.SelectCommand.CommandText = commandText;
                dataAdapter.Fill (result);
            }
            else {
                // The message names the requested collection so the caller can see what was asked
                // for.
                throw new NotSupportedException (String.Format ("Unsupported collection name: {0}.", collectionName));
            }
            
            return result;
        }

        public override DataTable GetSchema (string collectionName) 
        {
            // With null restrictions, ApplyRestrictions adds only each collection's fixed filter.
            return GetSchema(collectionName, null);
        }

        public override DataTable GetSchema () 
        {
            // Returns the list of collections and their restriction counts.
            return GetSchema (DbMetaDataCollectionNames.MetaDataCollections);
        }

        /// <summary>
        /// An open connection is left as it is. From Closed, Open uses the embedded engine when a
        /// data source was parsed, and otherwise the server at host, Port and Instance. Any other
        /// state only enlists in a transaction.
        /// </summary>
        public override void Open() 
        {
            // Close drops the native connection, so a closed connection gets a new one here.
            if (sdkConnection == null) {
                sdkConnection = new CConnectionInternal ();
                // AddRef takes this object's reference, which the Release in
                // ManagedDisposeWithoutGC gives back.
                sdkConnection.AddRef ();
            }
            CConnectionInternal sc = sdkConnection;

            switch (sc.state){
            case ConnectionState.Open:
                break;
            case ConnectionState.Closed:
                // A data source key, even an empty one, sends Open down this branch, and the host
                // check below is then skipped.
                if (embdb_path != null){
                    sdkConnection.embdb = new ObbetecEmbedded ();

                    // Zero means the engine keeps its own value. After parsing, only MaxLocks can
                    // be zero, because the pages and connections keys turn 0 into 3000 and 1.
                    if (embdb_conn != 0)
                        sdkConnection.embdb.MaxConnections = embdb_conn;
                    if (embdb_pages != 0)
                        sdkConnection.embdb.MemoryPages = embdb_pages;
                    if (embdb_locks != 0)
                        sdkConnection.embdb.MaxLocks = embdb_locks;
                    
                    try{
                        // Mode 0 opens the file through Open, and any other value through
                        // OpenInProcess. Connect then receives this connection object.
                        if (embdb_mode == 0) /* Shared */
                            sdkConnection.embdb.Open (embdb_path);
                        else                 /* Exclusive */
                            sdkConnection.embdb.OpenInProcess (embdb_path);

                        sdkConnection.embdb.Connect (this);
                    }
                    catch (ServerException e){
                        // Close releases sdkConnection and sets it to null before the rethrow, so
                        // a failed Open leaves State Closed and the next Open starts with a fresh
                        // native connection. Exceptions other than ServerException pass through
                        // without this step.
                        Close ();
                        throw e;
                    }
                }
                else{
                    // Fails before any native call when no host was given. With default settings,
                    // the error appears here rather than from the server.
                    if (String.Compare (Host, String.Empty) == 0)
                        throw new InvalidOperationException ("Host is not defined. Unable to connect.");

                    try{
                        // Uses the host field with Port, priority and Instance. With the defaults,
                        // this means port 999 and instance -1.
                        sdkConnection.Connect (
                            host, Port, priority, Instance);

                        // State becomes Open only after Connect returns, and EnlistTransaction
                        // runs after that.
                        sc.state = ConnectionState.Open;
                        sc.EnlistTransaction ();
                    }
                    catch (ServerException e){
                        Close ();
                        throw e;
                    }
                }
                
                break;
            default:
                // Any other state only calls EnlistTransaction, with no reconnect.
                sc.EnlistTransaction ();
                break;
            }
        }

        public override void Close() 
        {
            // Releases the native connection instead of only closing it. Parsed settings survive,
            // so Open can reconnect with the same ConnectionString, and a second Close finds null
            // and does nothing.
            ManagedDisposeWithoutGC ();
        }

        public ObbetecCommand CreateCommand () 
        {
            // Returns the typed command. Calls through a DbConnection reference go to
            // CreateDbCommand, which builds the same command.
            return new ObbetecCommand (String.Empty, this);
        }

        public virtual ObbetecTransaction BeginTransaction () 
        { 
            // Uses ReadCommitted from DefaultIsolationLevel.
            return BeginTransaction (DefaultIsolationLevel ());
        }
        
        public virtual ObbetecTransaction BeginTransaction (IsolationLevel iso) 
        {
            // Virtual. BeginDbTransaction routes through it, so an override also affects calls
            // made through DbConnection.
            return CreateTransaction (iso);
        }

        public virtual string GetExecutionPlan (string commandText) 
        {
            // Only Closed is rejected here, unlike ExportData and ImportData, which require Open
            // exactly.
            if (State == ConnectionState.Closed) {
                throw new InvalidOperationException ("Connection must be open.");
            }

            // Pushes the current priority, database and credentials first, so the plan reflects
            // any ChangeDatabase call or property change made since Open.
            sdkConnection.SetDatabase (Priority, Database, Username, Password);

            string plan = null;
            // plan starts as null and is filled by ShowDQL through the ref parameter. It is
            // returned as ShowDQL left it.
            sdkConnection.ShowDQL (commandText, ref plan, 16384);
            return plan;
        }

        public virtual void ExportData (string tableName, string fileName, string format) {
            // Requires Open exactly, so other states such as Connecting are refused too.
            if (State != ConnectionState.Open)
                throw new InvalidOperationException ("The connection must be open.");

            // Sends the current database and credentials before the export, just as
            // GetExecutionPlan does.
            sdkConnection.SetDatabase (Priority, Database, Username, Password);

            // The using block disposes the export file object even when Export throws.
            using (CBulkExportFile file = new CBulkExportFile ()){
                file.Export (sdkConnection, tableName, fileName, format, null);
            }
        }

        public virtual void ImportData (string tableName, string fileName, string format) {
            // Same preconditions and setup as ExportData, with the data flowing from the file into
            // the table.
            if (State != ConnectionState.Open)
                throw new InvalidOperationException ("The connection must be open.");

            sdkConnection.SetDatabase (Priority, Database, Username, Password);

            // The import file object is disposed even when Import throws.
            using (CBulkImportFile file = new CBulkImportFile ()){
                file.Import (sdkConnection, tableName, fileName, format, null);
            }
        }

        public override void ChangeDatabase (string databaseName) 
        {
            // Only stores the name, with no state check or validation. Within this class, the next
            // SetDatabase call passes it on.
            database = databaseName;
        }

        public static int DefaultPort()
        {
            // Port used by ResetConnectionParameters when the string has no port key.
            return 999;
        }

        public static int AutoInstance()
        {
            // Instance value used when no instance key is given.
            return -1;
        }

        public static IsolationLevel DefaultIsolationLevel()
        {
            // Isolation level for BeginTransaction() and for IsolationLevel.Unspecified in
            // CreateTransaction.
            return IsolationLevel.ReadCommitted;
        } 

        public static ConnectionLanguage DefaultLanguage()
        {
            // The same value Init assigns to language.
            return ConnectionLanguage.SQL;
        }

        #endregion

        #region protected

        protected override DbCommand CreateDbCommand() 
        {
            // The base-class path for commands. It builds the same command as the public
            // CreateCommand.
            return new ObbetecCommand (String.Empty, this);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel iso) 
        {
            // Routes through the virtual typed overload, so any override of it applies here as
            // well.
            return this.BeginTransaction (iso);
        }

        #endregion

        #region private

        /// <summary>
        /// Builds the MetaDataCollections table. Each restriction count must equal the number of
        /// rows that collection has in GetRestrictionsSchema; for example, IndexColumns has 4.
        /// Adding a restriction there needs a matching change here.
        /// </summary>
        private DataTable GetMetaDataCollectionsSchema () {
            DataTable tbl = new DataTable ();
            tbl.Columns.Add (DbMetaDataColumnNames.CollectionName,          typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.NumberOfRestrictions,    typeof (Int32));
            tbl.Columns.Add (DbMetaDataColumnNames.NumberOfIdentifierParts, typeof (Int32));

            MetaDataCollectionsRecord[] data = new MetaDataCollectionsRecord [] {
                /* "default" metadata*/
                new MetaDataCollectionsRecord (DbMetaDataCollectionNames.MetaDataCollections, 0, 0),
                new MetaDataCollectionsRecord (DbMetaDataCollectionNames.DataSourceInformation, 0, 0),
                new MetaDataCollectionsRecord (DbMetaDataCollectionNames.ReservedWords, 0, 0),
                new MetaDataCollectionsRecord (DbMetaDataCollectionNames.DataTypes, 0, 0),
                new MetaDataCollectionsRecord (DbMetaDataCollectionNames.Restrictions, 0, 0),
                /* user specific metadata*/
                new MetaDataCollectionsRecord ("Databases", 1, 1),
                new MetaDataCollectionsRecord ("Tables", 2, 2),
                new MetaDataCollectionsRecord ("Columns", 3, 3),
                new MetaDataCollectionsRecord ("Indexes", 3, 3),
                new MetaDataCollectionsRecord ("IndexColumns", 4, 4),
                new MetaDataCollectionsRecord ("ForeignKeys", 3, 3),
                new MetaDataCollectionsRecord ("Procedures", 2, 2),
                new MetaDataCollectionsRecord ("ProcedureParameters", 3, 3)
            };

            // Copies each record into a row of the three declared columns.
            for (int i=0; i < data.Length; i++) {
                DataRow row = tbl.NewRow ();
                row [DbMetaDataColumnNames.CollectionName]          = data [i].collectionName;
                row [DbMetaDataColumnNames.NumberOfRestrictions]    = data [i].numberOfRestrictions;
                row [DbMetaDataColumnNames.NumberOfIdentifierParts] = data [i].numberOfIdentifierParts;

                tbl.Rows.Add (row);
            }

            return tbl;
        }

        private DataTable GetDataSourceInformationSchema () {
            DataTable tbl = new DataTable();
            tbl.Columns.Add (DbMetaDataColumnNames.DataSourceProductName,              typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IdentifierCase,                     typeof (IdentifierCase));
            tbl.Columns.Add (DbMetaDataColumnNames.QuotedIdentifierCase,               typeof (IdentifierCase));
            tbl.Columns.Add (DbMetaDataColumnNames.StatementSeparatorPattern,          typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.ParameterNamePattern,               typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.ParameterMarkerFormat,              typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.ParameterNameMaxLength,             typeof (int));
            tbl.Columns.Add (DbMetaDataColumnNames.CompositeIdentifierSeparatorPattern,typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.DataSourceProductVersion,           typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.DataSourceProductVersionNormalized, typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.GroupByBehavior,                    typeof (GroupByBehavior));
            tbl.Columns.Add (DbMetaDataColumnNames.IdentifierPattern,                  typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.OrderByColumnsInSelect,             typeof (Boolean));
            tbl.Columns.Add (DbMetaDataColumnNames.ParameterMarkerPattern,             typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.QuotedIdentifierPattern,            typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.StringLiteralPattern,               typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.SupportedJoinOperators,             typeof (SupportedJoinOperators));

            DataRow row = tbl.NewRow ();
            row [DbMetaDataColumnNames.DataSourceProductName]              = "ObbetecDB";
            row [DbMetaDataColumnNames.DataSourceProductVersion]           = "2.5";
            row [DbMetaDataColumnNames.DataSourceProductVersionNormalized] = "2.5";
            row [DbMetaDataColumnNames.IdentifierCase]                     = IdentifierCase.Insensitive;
            row [DbMetaDataColumnNames.IdentifierPattern]                  = @"(^\[\p{Lo}\p{Lu}\p{Ll}_@#][\p{Lo}\p{Lu}\p{Ll}\p{Nd}@$#_]*$)|(^\[[^\]\0]|\]\]+\]$)|(^\""[^\""\0]|\""\""+\""$)";
            row [DbMetaDataColumnNames.QuotedIdentifierCase]               = IdentifierCase.Insensitive;
            row [DbMetaDataColumnNames.QuotedIdentifierPattern]            = @"""^(([^""]|"""")*)$""";
            row [DbMetaDataColumnNames.CompositeIdentifierSeparatorPattern]= @"\.";
            row [DbMetaDataColumnNames.StatementSeparatorPattern]          = @";";
            row [DbMetaDataColumnNames.StringLiteralPattern]               = @"'(([^']|'')*)'";
            row [DbMetaDataColumnNames.ParameterNamePattern]               = @"^[\p{Lo}\p{Lu}\p{Ll}\p{Lm}_@#][\p{Lo}\p{Lu}\p{Ll}\p{Lm}\p{Nd}\uff3f_@#\$]*(?=\s+|$)";
            // "{0}" means the parameter name is used as written, including its @.
            row [DbMetaDataColumnNames.ParameterMarkerFormat]              = "{0}";
            row [DbMetaDataColumnNames.ParameterNameMaxLength]             = "64";
            row [DbMetaDataColumnNames.ParameterMarkerPattern]             = @"@[\p{Lo}\p{Lu}\p{Ll}\p{Lm}_@#][\p{Lo}\p{Lu}\p{Ll}\p{Lm}\p{Nd}\uff3f_@#\$]*(?=\s+|$)";
            row [DbMetaDataColumnNames.GroupByBehavior]                    = GroupByBehavior.Unrelated;
            row [DbMetaDataColumnNames.OrderByColumnsInSelect]             = false;
            // Declares inner joins and all three outer joins.
            row [DbMetaDataColumnNames.SupportedJoinOperators]             = SupportedJoinOperators.Inner | SupportedJoinOperators.LeftOuter | SupportedJoinOperators.RightOuter | SupportedJoinOperators.FullOuter;
            tbl.Rows.Add(row);
            return tbl;
        }

        /// <summary>
        /// Builds the ReservedWords collection from the five fixed words below.
        /// </summary>
        private DataTable GetReservedWordsSchema () {
            DataTable tbl = new DataTable ();
            tbl.Columns.Add (DbMetaDataColumnNames.ReservedWord, typeof (String));

            String[] words = new String[] {
                "SELECT", "PROTOCOL", "SQL", 
                "COMMENT", "ENDPOINT"};

            for (int i=0; i < words.Length; i++) {
                DataRow row = tbl.NewRow ();
                row [DbMetaDataColumnNames.ReservedWord] = words[i];
                tbl.Rows.Add (row);
            }
            return tbl;
        }

        /// <summary>
        /// Builds the DataTypes collection. ProviderDbType values are the same codes that the CASE
        /// expressions in GetSchema decode. Most flag columns are typed String and hold the text
        /// 'True' or 'False' rather than booleans.
        /// </summary>
        private DataTable GetDataTypesSchema() {
            DataTable tbl = new DataTable();
            tbl.Columns.Add (DbMetaDataColumnNames.TypeName,                typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.ProviderDbType,          typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.DataType,                typeof (Type));
            tbl.Columns.Add (DbMetaDataColumnNames.ColumnSize,              typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.CreateFormat,            typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.CreateParameters,        typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsAutoIncrementable,     typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsBestMatch,             typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsCaseSensitive,         typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsConcurrencyType,       typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsFixedLength,           typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsFixedPrecisionScale,   typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsLiteralSupported,      typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsLong,                  typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsNullable,              typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsSearchable,            typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.IsSearchableWithLike,    typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.LiteralPrefix,           typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.LiteralSuffix,           typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.MaximumScale,            typeof (String));
            tbl.Columns.Add (DbMetaDataColumnNames.MinimumScale,            typeof (String));

            DataTypesRecord[] data = new DataTypesRecord [] {
                new DataTypesRecord ("smallint",    2,     "System.Int16", "2", "smallint",    "False", "True", "True", "True", "False"),
                new DataTypesRecord ("int",         3,     "System.Int32", "4", "int",         "False", "True", "True", "True", "False"),
                new DataTypesRecord ("bigint",      32769, "System.Int64", "8", "bigint",      "False", "True", "True", "True", "False"),
                new DataTypesRecord ("uniqueidentifier", 32768, "System.Int64", "8", "uniqueidentifier", "True", "True", "True", "True", "False"),
                new DataTypesRecord ("double",      5,     "System.Double", "8", "double",      "False", "True", "True", "False", "False"),
                new DataTypesRecord ("float",       4,     "System.Double", "8", "float",       "False", "True", "True", "False", "False"),
                new DataTypesRecord ("datetime",    7,     "System.DateTime", "8", "datetime",  "False", "True", "True", "True", "False"),
                new DataTypesRecord ("varchar",     8,     "System.String", "32767", "varchar",  "False", "True", "False", "False", "False"),
                new DataTypesRecord ("text",        32770, "System.String", "2147483647", "text","False", "True", "False", "False", "True"),
                new DataTypesRecord ("nvarchar",    25,    "System.String", "32767", "nvarchar", "False", "True", "False", "False", "False"),
                new DataTypesRecord ("ntext",       32772, "System.String", "2147483647", "ntext","False", "True", "False", "False", "True"),
                new DataTypesRecord ("blob",        32771, "System.Byte[]", "2147483647", "blob", "False", "True", "False", "False", "True"),
                new DataTypesRecord ("guid",        72,    "System.Guid", "16", "guid", "False", "True", "True", "True", "False"),
                new DataTypesRecord ("null",        1,     "System.DBNull", "4", "null", "False", "True", "True", "True", "False"),
                new DataTypesRecord ("decimal",     2048,  "System.Decimal", "4", "decimal",   "False", "True", "True", "True", "False"),
                new DataTypesRecord ("smallmoney",  100,   "System.Decimal", "4", "smallmoney", "False", "True", "True", "True", "False"),
                new DataTypesRecord ("money",       101,   "System.Decimal", "4", "money", "False", "True", "True", "True", "False"),
                new DataTypesRecord ("bit",         102,   "System.Boolean", "4", "bit", "False", "True", "True", "True", "False")
            };

            for (int i=0; i < data.Length; i++) {
                DataRow row = tbl.NewRow ();
                row [DbMetaDataColumnNames.TypeName]                = data [i].typeName;
                row [DbMetaDataColumnNames.ProviderDbType]          = data [i].providerDbType;
                // Type.GetType resolves each name; for example, "System.Int32" gives typeof(int).
                // All names here are core library types, which resolve without an assembly name.
                row [DbMetaDataColumnNames.DataType]                = Type.GetType (data [i].dataType);
                row [DbMetaDataColumnNames.ColumnSize]              = data [i].columnSize;
                row [DbMetaDataColumnNames.CreateFormat]            = data [i].createFormat;
                // The remaining columns are fixed for every type: not case-sensitive, no literal
                // support, nullable, searchable, and searchable with LIKE.
                row [DbMetaDataColumnNames.CreateParameters]        = "";
                row [DbMetaDataColumnNames.IsAutoIncrementable]     = data [i].isAutoIncrementable;
                row [DbMetaDataColumnNames.IsBestMatch]             = data [i].isBestMatch;
                row [DbMetaDataColumnNames.IsCaseSensitive]         = "False";
                row [DbMetaDataColumnNames.IsConcurrencyType]       = "False";
                row [DbMetaDataColumnNames.IsFixedLength]           = data [i].isFixedLength;
                row [DbMetaDataColumnNames.IsFixedPrecisionScale]   = data [i].isFixedPrecisionScale;
                row [DbMetaDataColumnNames.IsLiteralSupported]      = "False";
                row [DbMetaDataColumnNames.IsLong]                  = data [i].isLong;
                row [DbMetaDataColumnNames.IsNullable]              = "True";
                row [DbMetaDataColumnNames.IsSearchable]            = "True";
                row [DbMetaDataColumnNames.IsSearchableWithLike]    = "True";
                row [DbMetaDataColumnNames.LiteralPrefix]           = "";
                row [DbMetaDataColumnNames.LiteralSuffix]           = "";
                row [DbMetaDataColumnNames.MaximumScale]            = "";
                row [DbMetaDataColumnNames.MinimumScale]            = "";
                tbl.Rows.Add (row);
            }

            return tbl;
        }

        /// <summary>
        /// Builds the Restrictions collection, which also serves as the lookup table for
        /// ApplyRestrictions. RestrictionDefault holds the SQL column a value is compared with, and
        /// its alias must match the query for that collection. RestrictionNumber is typed String,
        /// so sorting on it is textual, which matches numeric order only while the numbers stay
        /// single-digit.
        /// </summary>
        private DataTable GetRestrictionsSchema () {
            DataTable tbl = new DataTable ();
            tbl.Columns.Add (DbMetaDataColumnNames.CollectionName, typeof(String));
            tbl.Columns.Add ("RestrictionName", typeof(String));
            tbl.Columns.Add ("ParameterName", typeof(String));
            tbl.Columns.Add ("RestrictionDefault", typeof(String));
            tbl.Columns.Add ("RestrictionNumber", typeof(String));

            RestrictionsRecord[] data = new RestrictionsRecord [] {
                /* Databases */
                new RestrictionsRecord ("Databases",            "Name",         "@Name",        "d.name",   "1"),
                /* Tables */
                new RestrictionsRecord ("Tables",               "Catalog",      "@Catalog",     "d.name",   "1"),
                new RestrictionsRecord ("Tables",               "Name",         "@Name",        "t.name",   "2"),
                /* Columns */
                new RestrictionsRecord ("Columns",              "Catalog",      "@Catalog",     "d.name",   "1"),
                new RestrictionsRecord ("Columns",              "Table",        "@Table",       "t.name",   "2"),
                new RestrictionsRecord ("Columns",              "Name",         "@Name",        "c.name",   "3"),
                /* Indexes */
                new RestrictionsRecord ("Indexes",              "Catalog",      "@Catalog",     "d.name",   "1"),
                new RestrictionsRecord ("Indexes",              "Table",        "@Table",       "t.name",   "2"),
                new RestrictionsRecord ("Indexes",              "Name",         "@Name",        "i.name",   "3"),
                /* IndexColumns */
                new RestrictionsRecord ("IndexColumns",         "Catalog",      "@Catalog",     "d.name",   "1"),
                new RestrictionsRecord ("IndexColumns",         "Table",        "@Table",       "t.name",   "2"),
                new RestrictionsRecord ("IndexColumns",         "Index",        "@Index",       "i.name",   "3"),
                new RestrictionsRecord ("IndexColumns",         "Name",         "@Name",        "c.name",   "3"),
                /* ForeignKeys */
                new RestrictionsRecord ("ForeignKeys",          "Catalog",      "@Catalog",     "d.name",   "1"),
                new RestrictionsRecord ("ForeignKeys",          "Table",        "@Table",       "t.name",   "2"),
                new RestrictionsRecord ("ForeignKeys",          "Name",         "@Name",        "i.name",   "3"),
                /* Procedures */
                new RestrictionsRecord ("Procedures",           "Catalog",      "@Catalog",     "d.name",   "1"),
                new RestrictionsRecord ("Procedures",           "Name",         "@Name",        "p.name",   "2"),
                /* ProcedureParameters */
                new RestrictionsRecord ("ProcedureParameters",  "Catalog",      "@Catalog",     "d.name",   "1"),
                new RestrictionsRecord ("ProcedureParameters",  "Procedure",    "@Procedure",   "p.name",   "2"),
                new RestrictionsRecord ("ProcedureParameters",  "Name",         "@Name",        "c.name",   "3")
            };

            for (int i=0; i < data.Length; i++) {
                DataRow row = tbl.NewRow ();
                // Columns are set by position in the order they were added above.
                row [0] = data [i].collectionName;
                row [1] = data [i].restrictionName;
                row [2] = data [i].parameterName;
                row [3] = data [i].restrictionDefault;
                row [4] = data [i].restrictionNumber;
                tbl.Rows.Add (row);
            }

            return tbl;
        }

        /// <summary>
        /// Builds IndexColumns in two stages. First it queries indexes with a non-empty keys
        /// string. Then it splits each keys string on '|' and runs one query per column id to get
        /// the column's name. It returns one row per found column, with the column's 1-based place
        /// in the keys list.
        /// </summary>
        private DataTable GetIndexColumnsSchema (string[] restrictionValues) {
            DataTable tblResult = new DataTable ();
            tblResult.Columns.Add ("TABLE_CATALOG", typeof(String));
            tblResult.Columns.Add ("TABLE_NAME", typeof(String));
            tblResult.Columns.Add ("INDEX_NAME", typeof(String));
            tblResult.Columns.Add ("COLUMN_NAME", typeof(String));
            tblResult.Columns.Add ("ORDINAL_POSITION", typeof(String));

            // Copies the caller's values into four slots, so missing trailing restrictions read as
            // null.
            string[] restrict = new string[] {null, null, null, null};
            if (restrictionValues != null){
                for (int i = 0; i < restrictionValues.Length; i++) {
                    restrict [i] = restrictionValues [i];
                }
            }

            // The index query uses only the catalog, table and index restrictions. The column-name
            // restriction is applied in the per-column queries.
            string[] restrict1 = new string[] { restrict [0], restrict[1], restrict [2], null};

            ObbetecDataAdapter dataAdapter;
            dataAdapter = new ObbetecDataAdapter ("", this);

            string commandText;
            commandText = @"" +
                @"SELECT" +
                @"   d.name AS [TABLE_CATALOG]," +
                @"   t.name AS [TABLE_NAME]," +
                @"   i.name AS [INDEX_NAME]," +
                @"   i.keys AS [KEYS]," +
                @"   t.id AS [TABLE_ID]" +
                @" FROM system.sysindexes i" +
                @"   JOIN system.systables t ON t.id = i.table_id" +
                @"   JOIN system.syscatalogs d ON d.id = t.catalog_id";

            // Indexes whose keys string is empty are skipped. KEYS and TABLE_ID are read back by
            // position as columns 3 and 4.
            ApplyRestrictions("IndexColumns", restrict1, "i.keys != ''", ref commandText);

            DataTable tblIndexes = new DataTable ();
            dataAdapter.SelectCommand.CommandText = commandText;
            dataAdapter.Fill (tblIndexes);
            int indexRow = 0;
            int position;
            // With no indexes, an empty result table with its five columns is returned.
            if (0 < tblIndexes.Rows.Count) {
                char[] separator = new char [1] { '|' };
                String[] keysArray;
                String columnId;
                String[] restrict2;
                do {
                    // keys holds column ids separated by '|'; for example, "3|7" splits into "3"
                    // and "7".
                    String keys = Convert.ToString (tblIndexes.Rows[indexRow][3]);
                    keysArray = keys.Split (separator);

                    if (0 < keysArray.Length) {
                        position = 0;
                        do {
                            columnId = keysArray [position];
                            // Empty segments are skipped but still advance position, so the keys
                            // "|5" give column 5 the ordinal 2.
                            if (columnId.Length > 0) {
                                // Only the fourth slot, the column name, can add a condition to
                                // the column query.
                                restrict2 = new string[] {null, null, null, restrict [3]};

                                commandText = @"" +
                                    @"SELECT" +
                                    @"   c.name AS [COLUMN_NAME]" +
                                    @" FROM system.syscolumns c";
                                // Looks up one column by its table id and column id. Both ids are
                                // inserted into the SQL text as read from the first query; with
                                // table id 12 and key "3", this gives "c.table_id = 12 AND c.id =
                                // 3".
                                ApplyRestrictions("IndexColumns", restrict2, String.Format ("c.table_id = {0} AND c.id = {1}",
                                                                                            tblIndexes.Rows [indexRow][4], columnId), ref commandText);

                                DataTable tblColumns = new DataTable ();
                                dataAdapter.SelectCommand.CommandText = commandText;
                                dataAdapter.Fill (tblColumns);

                                // A column that is not found, or that the name restriction filters
                                // out, adds no row, so ordinals can have gaps.
                                if (tblColumns.Rows.Count != 0) {
                                    DataRow row = tblResult.NewRow ();
                                    row [0] = tblIndexes.Rows [indexRow][0];
                                    row [1] = tblIndexes.Rows [indexRow][1];
                                    row [2] = tblIndexes.Rows [indexRow][2];
                                    row [3] = tblColumns.Rows [0][0];
                                    // The 1-based place in the keys list, stored as text because
                                    // the column is typed String.
                                    row [4] = position + 1;
                                    tblResult.Rows.Add (row);
                                }
                            }
                            position = position + 1;
                        } while (position < keysArray.Length);
                    }
                    indexRow = indexRow + 1;
                } while (indexRow < tblIndexes.Rows.Count);
            }

            return tblResult;
        }

        /// <summary>
        /// Appends a WHERE clause to commandText. It combines the fixed whereString with one
        /// equality per non-null restriction value, and each value is compared against the
        /// RestrictionDefault column of the restriction in the same position.
        /// </summary>
        private void ApplyRestrictions (string collectionName, string[] restrictionValues, string whereString, ref string commandText) {
            string whereRestrictions = "";
            if (restrictionValues != null) {
                DataTable metaCollectionRestrictions = GetRestrictionsSchema ();
                // The collection name goes into a DataTable filter expression, and rows are sorted
                // by RestrictionNumber to give the positional order.
                String sel = String.Format ("CollectionName = '{0}'", collectionName);
                String sort = "RestrictionNumber";
                DataRow[] rows = metaCollectionRestrictions.Select (sel, sort);

                // More values than defined restrictions throw. Fewer are fine, and the missing
                // trailing ones count as absent.
                if (rows.Length < restrictionValues.Length) {
                    throw new ArgumentException ();
                }
                for (int i = 0; i < restrictionValues.Length; i++) {
                    if (restrictionValues [i] != null) {
                        // Value i is matched to the i-th restriction in sorted order. Single
                        // quotes are doubled, so O'Brien becomes 'O''Brien'.
                        String cond = String.Format ("{0} = '{1}'", rows[i]["RestrictionDefault"], restrictionValues[i].Replace ("'", "''"));
                        if (whereRestrictions.Length > 0) {
                            whereRestrictions += " AND ";
                        }
                        whereRestrictions += cond;
                    }
                }
            }
            // The fixed condition comes first and is joined to the restriction conditions with
            // AND. With neither, no WHERE is added at all.
            string whereClause = whereString;
            if (whereRestrictions.Length > 0) {
                if (whereString.Length > 0) whereClause += " AND ";
                whereClause += whereRestrictions;
            }
            if (whereClause.Length > 0) {
                commandText += " WHERE " + whereClause;
            }
        }

        /// <summary>
        /// Splits the string on ';', passes each segment containing '=' to RecognizeParameter, and
        /// counts the pairs it recognizes.
        /// </summary>
        private void ParseConnectionString() {
            int success = 0;

            foreach (String parameter in SplitString(connectionString,";")){
                if (SupposeToBeParameter (parameter)){
                    success += RecognizeParameter (parameter);
                }
            }

            // Blank strings are accepted. A non-blank string in which no segment contains '='
            // throws, for example "abc". Unknown keys already throw inside RecognizeKeyValuePair.
            if (String.Compare (connectionString.Trim(), String.Empty) != 0 && success == 0){
                throw new InvalidConnectionString ();
            }
        }

        private String[] SplitString(string str, string delimiters) 
        {
            // Each character of delimiters is a separator. A value cannot contain ';', because
            // every semicolon ends a segment.
            char[] del = delimiters.ToCharArray ();
            return str.Split (del);
        }

        /// <summary>
        /// Segments without '=', including the empty ones produced by ';;' or a trailing ';', are
        /// ignored instead of rejected.
        /// </summary>
        [return: MarshalAs( UnmanagedType.U1 )]
        private bool SupposeToBeParameter (string str) 
        {
            return 
                (String.Compare (str, String.Empty) != 0 &&
                 str.IndexOf ("=") != -1);
        }

        private int RecognizeParameter (string parameter) 
        {
            // The key ends at the first '='; the value may itself contain '=', as a password can.
            String[] paramTokens = parameter.Split (new char[] {'='}, 2);
            // Returns 1 for a recognized pair, or throws from RecognizeKeyValuePair. It returns 0
            // only when there was no '='.
            if (paramTokens.Length == 2) {
                return RecognizeKeyValuePair (paramTokens[0],
                                              paramTokens[1]);
            }

            return 0;
        }

        /// <summary>
        /// Keys and values are trimmed, and keys are compared case-insensitively, so ' Max Pages '
        /// matches. Later duplicates overwrite earlier ones; for example, "host=a;server=b" leaves
        /// host as b. Any unknown key throws InvalidConnectionString.
        /// </summary>
        private int RecognizeKeyValuePair (string key, string value) 
        {
            string paramKey = key.Trim().ToLower();
            string paramValue = value.Trim();

            if (IsKey (paramKey, "host") || IsKey (paramKey, "server")) {
                host = paramValue;
            }
            else if (IsKey (paramKey, "port")) {
                port = GetIntParameterValue (paramValue);
            }
            else if (IsKey (paramKey, "instance")) {
                instance = GetIntParameterValue (paramValue);
            }
            else if (IsKey (paramKey, "database") || IsKey (paramKey, "initial catalog")) {
                database = paramValue;
            }
            else if (IsKey (paramKey, "protocol")) {
                // The 'protocol' value must be numeric. SetProtocol then narrows it to 1 or 2.
                SetProtocol (GetIntParameterValue (paramValue));
            }
            else if (IsKey (paramKey, "Trusted_Connection") && String.Compare(paramValue, "true", true) == 0) {
                username = "SSPI";
            }
            else if (IsKey (paramKey, "Integrated Security")) {
                // The Integrated Security value itself is stored as the username.
                username = paramValue; 
            }
            else if (IsKey (paramKey, "UserName")) {
                username = paramValue; 
            }
            else if (IsKey (paramKey, "Password")) { 
                password = paramValue;
            }
            else if (IsKey (paramKey, "priority")) { 
                // Parsed as int and then cast, so values above 65535 wrap instead of failing.
                priority = (ushort)GetIntParameterValue (paramValue);
            }
            else if (IsKey (paramKey, "data source")) { 
                // Any data source value, even an empty one, switches Open to the embedded engine.
                embdb_path = paramValue;
            }
            else if (IsKey (paramKey, "Max Buffer Size")){ 
                // The byte size is divided by 8 with integer division and raised to at least 3000
                // pages. For example, 32000 gives 4000, while 16000 gives 2000 and becomes 3000.
                // Convert is called directly, so non-numeric text raises FormatException instead
                // of InvalidConnectionString.
                if (Convert.ToInt32 (paramValue)/8 > 3000)
                    embdb_pages = Convert.ToInt32 (paramValue)/8;
                else
                    embdb_pages = 3000;
            }
            else if (IsKey (paramKey, "Max Pages")){
                // Used as a page count directly, with 0 replaced by 3000.
                if (Convert.ToInt32 (paramValue) != 0)
                    embdb_pages = Convert.ToInt32 (paramValue);
                else
                    embdb_pages = 3000;
            }
            else if (IsKey (paramKey, "Max Connections")){ 
                // 0 is replaced by 1, so this key never stores a zero limit.
                if (Convert.ToInt32 (paramValue) != 0)
                    embdb_conn = Convert.ToInt32 (paramValue);
                else
                    embdb_conn = 1;
            }
            else if (IsKey (paramKey, "Max Locks")){ 
                // Stored as given, so 0 here makes Open keep the engine's own lock limit.
                embdb_locks = Convert.ToInt32 (paramValue);
            }
            else if (IsKey (paramKey, "Open Mode")){ 
                // Only 'exclusive' selects mode 1, and any other text means shared.
                embdb_mode = (String.Compare (paramValue, "exclusive", true) == 0) ? 1 : 0;
            }
            else {
                // Rejecting unknown keys also catches misspellings such as 'prot=2'.
                throw new InvalidConnectionString ();
            }

            // Reaching here means one pair was recognized.
            return 1;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsKey (string key, string keyName) 
        {
            // A case-insensitive comparison, which lets the mixed-case key names above match the
            // lowercased key.
            return String.Compare(key, keyName, true) == 0;
        }

        /// <summary>
        /// Only the target and embedded settings return to defaults. Priority, username, password,
        /// language and timeout keep their values.
        /// </summary>
        private void ResetConnectionParameters() 
        {
            host = String.Empty;
            port = DefaultPort();
            instance = AutoInstance();
            database = String.Empty;
            protocol = 1;
            embdb_path = null;
            embdb_pages = 3000;
            embdb_conn = 8;
            embdb_locks = 1000000;
            embdb_mode = 0;

            /* Rebuild SDK connection object*/
            if (sdkConnection != null) {
                // The old native connection is released before it is replaced, so its reference is
                // given back.
                sdkConnection.Release ();
                sdkConnection = null;
            }

            sdkConnection = new CConnectionInternal();
            // Raises ref_count by one directly on the new object, matching the single Release
            // later done by ManagedDisposeWithoutGC or by the next reset.
            sdkConnection.ref_count = sdkConnection.ref_count + 1;
        }

        /// <summary>
        /// Turns FormatException into InvalidConnectionString. An out-of-range number such as
        /// 3000000000 raises OverflowException from Convert, which passes through unchanged.
        /// </summary>
        private int GetIntParameterValue (string value) 
        {
            try {
                return Convert.ToInt32 (value);
            }
            catch (FormatException) {
                throw new InvalidConnectionString ();
            }
        }

        private void Init (string connectionString) 
        {
            // Priority and timeout are set before parsing so a 'priority' key in the string can
            // override 100. The ConnectionString setter then resets, builds sdkConnection and
            // parses, and language is set last.
            priority = 100;
            timeout = -1;
            ConnectionString = connectionString;
            language = ConnectionLanguage.SQL;
        }

        private void SetProtocol (int value) 
        {
            // For example, 2 stays 2, while 0, 3 or -1 become 1.
            protocol = ((value == 2) ? 2 : 1);
        }

        /// <summary>
        /// Checks the isolation level before the connection state. Unspecified becomes
        /// ReadCommitted; only ReadCommitted, RepeatableRead and Serializable are accepted. For
        /// example, Snapshot throws ArgumentException with the level's numeric value in the
        /// message.
        /// </summary>
        private ObbetecTransaction CreateTransaction (IsolationLevel isoLevel) 
        {
            TRAN_ISOLATION_LEVEL sdkIsoLevel = 0;
            IsolationLevel i = ((isoLevel == IsolationLevel.Unspecified) ? DefaultIsolationLevel () : isoLevel);

            if (i != IsolationLevel.ReadCommitted && i != IsolationLevel.RepeatableRead && i != IsolationLevel.Serializable){
                throw new ArgumentException (String.Format ("Isolation level {0} is not supported.", (int)i));
            }
            // The connection must be Open exactly; any other state throws
            // InvalidOperationException.
            if (State != ConnectionState.Open){
                throw new InvalidOperationException ("Connection must be open.");
            }
            // The transaction object is created before the native BeginTransaction call. If that
            // call throws, the object is dropped and the exception reaches the caller.
            ObbetecTransaction tran = new ObbetecTransaction (i, this.sdkConnection);
            
            // The three accepted levels map one-to-one onto the native enum values. The validation
            // above guarantees one of these cases matches.
            switch (i)
                {
            case IsolationLevel.ReadCommitted:
                sdkIsoLevel = TRAN_ISOLATION_LEVEL.READ_COMMITTED;
                break;
            case IsolationLevel.RepeatableRead:
                sdkIsoLevel = TRAN_ISOLATION_LEVEL.REPEATEBLE_READS;
                break;
            case IsolationLevel.Serializable:
                sdkIsoLevel = TRAN_ISOLATION_LEVEL.SERIALIZEBLE;
                break;
                }

            sdkConnection.BeginTransaction (sdkIsoLevel);

            return tran;
        }

        #endregion

        /// <summary>
        /// With disposing true, it releases the native connection, suppresses finalization and then
        /// runs the base dispose. The finally block makes the base cleanup run even if Release
        /// throws. On the finalizer path, it releases only the native connection before the base
        /// cleanup.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose( [MarshalAs( UnmanagedType.U1 )] bool disposing )
        {
            if (disposing){
                try{
                    ManagedDispose ();
                }
                finally{
                    base.Dispose (true);
                }
            }
            else{
                try{
                    ManagedDisposeWithoutGC();
                }
                finally{
                    base.Dispose (false);
                }
            }
        }

        #endregion

        #region Дополнительные классы

        /// <summary>
        /// Thrown for an unknown key, a non-numeric port, instance, protocol or priority, or a
        /// non-blank string with no key=value segment. It carries no message.
        /// </summary>
        public class InvalidConnectionString : Exception
        {
            public InvalidConnectionString()
            {
                
            }
        }

        #endregion

    }
}
