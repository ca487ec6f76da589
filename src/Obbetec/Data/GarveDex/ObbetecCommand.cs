/*
 * Implements DbCommand over the native driver. Execute is the single path behind ExecuteReader,
 * ExecuteNonQuery and ExecuteScalar. It finds the native connection, lets an attached command
 * builder rewrite the text, and sends the connection's database, credentials and timeout. It then
 * prepares the text or procedure and binds every parameter through AddParameter. Next it opens a
 * native recordset and reads back each non-input parameter with GetParameter and ReadValue. The
 * recordset passes to a new ObbetecDataReader, which the command also keeps as ActiveReader.
 * Parameter values cross as pinned buffers or temporary strings that live only for the native
 * call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Runs a batch of statements, or a stored procedure, on the native connection and hands its
    /// recordset back as an ObbetecDataReader. Output and input-output parameters receive the
    /// values of the batch's variables of their name.
    /// </summary>
    public class ObbetecCommand : DbCommand
    {
        /// <summary>
        /// Returned and set unchanged by CommandText; the builder may also rewrite it before
        /// execution.
        /// </summary>
        private string commandText;
        /// <summary>
        /// Default 30; passed unchanged to SetTimeout on every execution.
        /// </summary>
        private int commandTimeout;
        private CommandType commandType;
        private ObbetecConnection connection;
        /// <summary>
        /// Used only when connection is null; see GetSdkConnection.
        /// </summary>
        private CConnectionInternal sdkConnection;
        private ObbetecParameterCollection parameters;
        private DbTransaction transaction;
        private UpdateRowSource updatedRowSource;
        private bool designTimeVisible;
        /// <summary>
        /// Replaced by every successful execution.
        /// </summary>
        private ObbetecDataReader activeReader;
        /// <summary>
        /// Null unless SetBuilder attached one; when set, it rewrites the text before each
        /// execution.
        /// </summary>
        private ObbetecCommandBuilder builder;

        /// <summary>
        /// Starts with empty text and no connection, so executing fails until a connection is set.
        /// </summary>
        public ObbetecCommand() : this(String.Empty, (ObbetecConnection)null)
        {
        }

        /// <summary>
        /// Defaults: 30 for the timeout, Text for the command type, Both for the row source, and an
        /// empty parameter collection.
        /// </summary>
        public ObbetecCommand(string commandText, ObbetecConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
            this.commandTimeout = 30;
            this.commandType = CommandType.Text;
            this.parameters = new ObbetecParameterCollection();
            this.updatedRowSource = UpdateRowSource.Both;
        }

        /// <summary>
        /// A command on a bare native connection runs on the database that the connection last
        /// set, since there is no ObbetecConnection to take it from.
        /// </summary>
        internal ObbetecCommand(string commandText, CConnectionInternal connection) : this(commandText, (ObbetecConnection)null)
        {
            this.sdkConnection = connection;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value; }
        }

        public override int CommandTimeout
        {
            get { return commandTimeout; }
            set { commandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return commandType; }
            set { commandType = value; }
        }

        /// <summary>
        /// Setting a non-null Connection makes it take precedence over the native connection from
        /// the internal constructor.
        /// </summary>
        public new ObbetecConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            // Any DbConnection other than an ObbetecConnection makes this cast throw
            // InvalidCastException.
            set { connection = (ObbetecConnection)value; }
        }

        public new ObbetecParameterCollection Parameters
        {
            get { return parameters; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return designTimeVisible; }
            set { designTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return updatedRowSource; }
            set { updatedRowSource = value; }
        }

        /// <summary>
        /// The reader of the last execution. Its fields stay readable after it is closed.
        /// </summary>
        public ObbetecDataReader ActiveReader
        {
            get { return activeReader; }
        }

        public override void Cancel()
        {
            // With no connection of either kind, Cancel does nothing.
            CConnectionInternal sc = GetSdkConnection();
            if (sc != null)
                sc.Cancel();
        }

        /// <summary>
        /// The batch is prepared on the native side each time it runs.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new ObbetecParameter();
        }

        public new ObbetecDataReader ExecuteReader()
        {
            return Execute();
        }

        /// <summary>
        /// behavior is not read, so every CommandBehavior executes the same way.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Execute();
        }

        public override int ExecuteNonQuery()
        {
            // The reader is disposed before returning; only its RecordsAffected count is kept.
            using (ObbetecDataReader reader = Execute())
            {
                return reader.RecordsAffected;
            }
        }

        public override object ExecuteScalar()
        {
            using (ObbetecDataReader reader = Execute())
            {
                // Returns the first column of the first row, or null, not DBNull, when there is no
                // row.
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        /// <summary>
        /// Copies the values of the output and input-output parameters into the row.
        /// </summary>
        public void UpdateRow(DataRow row)
        {
            foreach (ObbetecParameter parameter in parameters)
            {
                // DBNull.Value is not null, so it is copied into the row as well.
                if ((parameter.Direction == ParameterDirection.Output || parameter.Direction == ParameterDirection.InputOutput) && parameter.Value != null)
                    row[parameter.SourceColumn] = parameter.Value;
            }
        }

        /// <summary>
        /// Clears the parameters' values, so the next row starts from none.
        /// </summary>
        public void ResetParameters()
        {
            // Clears every value, whatever the parameter's direction.
            foreach (ObbetecParameter parameter in parameters)
                parameter.Value = null;
        }

        /// <summary>
        /// The builder writes this insert command's text before each execution, since the text
        /// depends on that row's values.
        /// </summary>
        public void SetBuilder(ObbetecCommandBuilder _builder)
        {
            builder = _builder;
        }

        private CConnectionInternal GetSdkConnection()
        {
            // Example: a command built on an ObbetecConnection uses that connection's
            // sdkConnection even if the internal constructor also set one.
            return (connection != null) ? connection.sdkConnection : sdkConnection;
        }

        private ObbetecDataReader Execute()
        {
            CConnectionInternal sc = GetSdkConnection();
            // Throws when there is no native connection or its state is anything but Open.
            if (sc == null || sc.state != ConnectionState.Open)
                throw new InvalidOperationException("The connection must be open.");

            // The builder rewrites the text before it is prepared below.
            if (builder != null)
                builder.MakeInsert(this);
            // As in GetExecutionPlan, the database and credentials go with every execution.
            if (connection != null)
                sc.SetDatabase(connection.Priority, connection.Database, connection.Username, connection.Password);
            // Sent on every execution, so a changed CommandTimeout applies to the next run.
            sc.SetTimeout(commandTimeout);

            // Created outside the using so it can outlive the native command; on success the
            // reader owns it.
            CRecordset recordset = new CRecordset();
            try {
                // The native command is disposed only after Open and after the output parameters
                // have been read.
                using (CCommand command = new CCommand()) {
                    // StoredProcedure is the only type prepared as a procedure; Text and
                    // TableDirect both go to PrepareText.
                    if (commandType == CommandType.StoredProcedure)
                        command.PrepareProcedure(sc, commandText);
                    else
                        command.PrepareText(sc, commandText);
                    foreach (ObbetecParameter parameter in parameters)
                        AddParameter(command, parameter);
                    command.Open(recordset);
                    // Output, InputOutput and ReturnValue are all read back, since only Input is
                    // skipped.
                    foreach (ObbetecParameter parameter in parameters) {
                        if (parameter._Direction != ParameterDirection.Input)
                            GetParameter(command, parameter);
                    }
                }
            }
            catch {
                // Frees the recordset when prepare, bind, open or read-back fails, then rethrows
                // the original exception.
                recordset.Dispose();
                throw;
            }

            // The reader is given the recordset together with the native connection.
            ObbetecDataReader reader = new ObbetecDataReader(recordset, sc);
            // Field information is read before the reader is returned to the caller.
            reader.ReadFields();
            activeReader = reader;
            return reader;
        }

        /// <summary>
        /// Binds one parameter with its effective direction. A null value goes without data; text
        /// goes as a string with its terminator, decimals as invariant-culture ANSI text.
        /// </summary>
        private static void AddParameter(CCommand command, ObbetecParameter parameter)
        {
            string name = parameter.ParameterName;
            // The managed enum values are cast directly onto the native enums.
            DBPARAMETER_DIRECTION direction = (DBPARAMETER_DIRECTION)parameter._Direction;
            DATA_TYPE type = (DATA_TYPE)parameter.ObbetecType;
            object value = parameter.Value;
            int size = 0;
            GCHandle handle;

            // A null or DBNull value binds the parameter with name, direction and type only.
            if (value == null || value is DBNull) {
                command.AddParameter(name, direction, type);
                return;
            }
            switch (parameter.ObbetecType) {
            case ObbetecDbType.SmallInt:
                // Each converter returns a pinned handle; the size is the native width in bytes,
                // for example 2 for SmallInt.
                handle = TypeConverter.ObjectToNativeShort(value, name);
                size = 2;
                break;
            case ObbetecDbType.Int:
                handle = TypeConverter.ObjectToNativeInt(value, name);
                size = 4;
                break;
            case ObbetecDbType.BigInt:
            case ObbetecDbType.Long:
                handle = TypeConverter.ObjectToNativeBigInt(value);
                size = 8;
                break;
            case ObbetecDbType.Float:
                handle = TypeConverter.ObjectToNativeFloat(value);
                size = 4;
                break;
            case ObbetecDbType.Double:
            // DateTime shares the 8-byte double form with Double.
            case ObbetecDbType.DateTime:
                handle = TypeConverter.ObjectToNativeDouble(value);
                size = 8;
                break;
            case ObbetecDbType.Bit:
                handle = TypeConverter.ObjectToNativeBoolean(value);
                size = 1;
                break;
            case ObbetecDbType.Blob:
                // The converter sets size through ref to the array's length in bytes.
                handle = TypeConverter.ObjectToNativeArray(value, ref size);
                break;
            case ObbetecDbType.Guid:
                // The cast throws InvalidCastException if the value is not a Guid; the binding
                // gets 16 bytes.
                handle = TypeConverter.ObjectToNativeArray(((Guid)value).ToByteArray(), ref size);
                break;
            case ObbetecDbType.NVarChar:
            case ObbetecDbType.NText:
                using (UnicodeString text = new UnicodeString(value.ToString()))
                    command.AddParameter(name, direction, type, text.Value, (value.ToString().Length + 1) * 2);
                return;
            default:
                // Example: 1.25m becomes "1.25", which is 4 bytes plus 1 for the terminator, so 5.
                string s = Convert.ToString(value, CultureInfo.InvariantCulture);
                using (AnsiString text = new AnsiString(s))
                    command.AddParameter(name, direction, type, text.Value, Encoding.UTF8.GetByteCount(s) + 1);
                return;
            }
            // The pinned data is freed right after AddParameter, so the pointer is valid only
            // during that call.
            try {
                command.AddParameter(name, direction, type, handle.AddrOfPinnedObject(), size);
            }
            finally {
                handle.Free();
            }
        }

        /// <summary>
        /// A parameter whose variable the batch did not set keeps its value.
        /// </summary>
        private static void GetParameter(CCommand command, ObbetecParameter parameter)
        {
            DATA_TYPE type = (DATA_TYPE)parameter.ObbetecType;
            // Every type gets the same 8192-byte buffer, which is freed whether or not a value was
            // read.
            IntPtr data = Marshal.AllocHGlobal(8192);
            try {
                // type is passed by ref, so ReadValue decodes with whatever type the native side
                // reports.
                if (command.GetParameter(parameter.ParameterName, ref type, data, 8192))
                    parameter.Value = ReadValue((ObbetecDbType)type, data);
            }
            finally {
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// Decodes the buffer according to type; types not listed below come back as DBNull.Value.
        /// </summary>
        private static object ReadValue(ObbetecDbType type, IntPtr data)
        {
            switch (type) {
            case ObbetecDbType.SmallInt:
                return Marshal.ReadInt16(data);
            case ObbetecDbType.Int:
                return Marshal.ReadInt32(data);
            case ObbetecDbType.BigInt:
            case ObbetecDbType.Long:
                return Marshal.ReadInt64(data);
            case ObbetecDbType.Float:
                return Marshal.PtrToStructure(data, typeof(float));
            case ObbetecDbType.Double:
                return Marshal.PtrToStructure(data, typeof(double));
            case ObbetecDbType.DateTime:
                // The stored double is an OLE Automation date, converted back by FromOADate.
                return DateTime.FromOADate((double)Marshal.PtrToStructure(data, typeof(double)));
            case ObbetecDbType.VarChar:
            case ObbetecDbType.Text:
                return Marshal.PtrToStringAnsi(data);
            case ObbetecDbType.NVarChar:
            case ObbetecDbType.NText:
                return Marshal.PtrToStringUni(data);
            case ObbetecDbType.Bit:
                // Any non-zero byte reads as true.
                return Marshal.ReadByte(data) != 0;
            case ObbetecDbType.Decimal:
            case ObbetecDbType.Money:
            case ObbetecDbType.SmallMoney:
                // Parsed with the invariant culture; for example, "2.10" gives 2.10m, and text
                // that does not parse throws FormatException.
                return decimal.Parse(Marshal.PtrToStringAnsi(data), CultureInfo.InvariantCulture);
            case ObbetecDbType.Guid:
                byte[] bytes = new byte[16];
                // The first 16 bytes of the buffer form the Guid.
                Marshal.Copy(data, bytes, 0, 16);
                return new Guid(bytes);
            default:
                // Blob and any other type not listed above read as DBNull.Value.
                return DBNull.Value;
            }
        }
    }
}
