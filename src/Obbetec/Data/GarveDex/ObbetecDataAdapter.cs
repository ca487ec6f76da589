/*
 * Adapts the provider's commands to ADO.NET's DataSet fill and update cycle. After each fill, it
 * copies column visibility, read-only state and the add, edit and delete permissions from the
 * select command's reader into the filled DataTable. Before each update, it asks one lazily made
 * command builder for any insert, delete or update command that the reader allows but the adapter
 * lacks. Replacing the select command disposes that builder and clears all three commands. After
 * each row update that is neither a delete nor a failure, the command refreshes the row and resets
 * its parameters. Handlers for the typed row events are kept in the component's Events list under
 * two static keys.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    public class ObbetecDataAdapter: DbDataAdapter
    {
        /// <summary>
        /// Made on first need by InitializeCommandBuilder from the current select command, and
        /// shared by all the commands it generates. The SelectCommand setter and Dispose dispose
        /// it.
        /// </summary>
        private ObbetecCommandBuilder builder;

        /// <summary>
        /// Hides the base property with a typed one. If a command of another type is set through
        /// the base class, this getter throws InvalidCastException.
        /// </summary>
        public ObbetecCommand SelectCommand
        {
            get
            {
                return (ObbetecCommand)base.SelectCommand;
            }
            set
            {
                // A new select command invalidates any builder made from the old one, so it is
                // disposed and cleared before the swap, with the commands of the adapter, which the
                // next update builds again for the new select command.
                if (this.builder != null)
                {
                    this.builder.Dispose();
                    this.InsertCommand = null;
                    this.DeleteCommand = null;
                    this.UpdateCommand = null;
                }
                // Runs even when no builder existed, so the next update always starts from a fresh
                // builder state.
                this.builder = null;
                base.SelectCommand = value;
            }
        }

        public ObbetecCommand DeleteCommand
        {
            get
            {
                return (ObbetecCommand)base.DeleteCommand;
            }
            set
            {
                base.DeleteCommand = value;
            }
        }

        public ObbetecCommand InsertCommand
        {
            get
            {
                return (ObbetecCommand)base.InsertCommand;
            }
            set
            {
                base.InsertCommand = value;
            }
        }

        /// <summary>
        /// The flag stays false if setting the select command throws, and then the finally block
        /// releases the component before the exception leaves the constructor.
        /// </summary>
        public ObbetecDataAdapter(string selectCommandText, ObbetecConnection connection)
        {
            bool flag = false;
            try
            {
                this.SelectCommand = new ObbetecCommand(selectCommandText, connection);
                flag = true;
            }
            finally
            {
                if (!flag)
                    base.Dispose(true);
            }
        }

        public ObbetecDataAdapter(string selectCommandText, string connectionString)
        {
            bool flag = false;
            try
            {
                // The connection made here is reachable only through the select command, so this
                // adapter does not dispose it separately from that command.
                this.SelectCommand = new ObbetecCommand(selectCommandText, new ObbetecConnection(connectionString));
                flag = true;
            }
            finally
            {
                if (!flag)
                    base.Dispose(true);
            }
        }

        public ObbetecDataAdapter(ObbetecCommand selectCommand)
        {
            bool flag = false;
            try
            {
                this.SelectCommand = selectCommand;
                flag = true;
            }
            finally
            {
                if (!flag)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Leaves SelectCommand null. It must be set before Fill or Update, because both read
        /// SelectCommand.ActiveReader.
        /// </summary>
        public ObbetecDataAdapter()
        {
        }

        /// <summary>
        /// Disposes the four commands and then the builder. Base disposal sits in finally, so the
        /// component is still released if a command's Dispose throws. The finalizer path touches
        /// only the base.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (this.SelectCommand != null)
                        this.SelectCommand.Dispose();
                    if (this.InsertCommand != null)
                        this.InsertCommand.Dispose();
                    if (this.DeleteCommand != null)
                        this.DeleteCommand.Dispose();
                    if (this.UpdateCommand != null)
                        this.UpdateCommand.Dispose();
                    if (this.builder != null)
                        this.builder.Dispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
                base.Dispose(false);
        }

        /// <summary>
        /// The reader must be an ObbetecDataReader, or the cast throws InvalidCastException after
        /// the table has already been filled.
        /// </summary>
        protected override int Fill(DataTable dataTable, IDataReader reader)
        {
            int num = base.Fill(dataTable, reader);
            this.SetColumnStyle(dataTable, (ObbetecDataReader)reader);
            return num;
        }

        /// <summary>
        /// This overload and the next two are declared virtual with the same signatures as the base
        /// methods, so they hide them rather than override them. A call made through a
        /// DbDataAdapter reference reaches the base method and skips SetColumnStyle.
        /// </summary>
        public virtual int Fill(DataSet dataSet, int startRecord, int maxRecords, string srcTable)
        {
            int num = base.Fill(dataSet, startRecord, maxRecords, srcTable);
            // The table that srcTable maps to gets its column style, and the select command must
            // still have an active reader.
            this.SetColumnStyle(this.FilledTable(dataSet, srcTable), this.SelectCommand.ActiveReader);
            return num;
        }

        public virtual int Fill(DataSet dataSet, string srcTable)
        {
            int num = base.Fill(dataSet, srcTable);
            this.SetColumnStyle(this.FilledTable(dataSet, srcTable), this.SelectCommand.ActiveReader);
            return num;
        }

        public virtual int Fill(DataTable dataTable)
        {
            int num = base.Fill(dataTable);
            this.SetColumnStyle(dataTable, this.SelectCommand.ActiveReader);
            return num;
        }

        public override int Fill(DataSet dataSet)
        {
            int sourceRows = base.Fill(dataSet);
            // With no mapping for the default source name "Table", the styled table is
            // dataSet.Tables["Table"].
            DataTable dataTable = this.FilledTable(dataSet, DbDataAdapter.DefaultSourceTableName);
            this.SetColumnStyle(dataTable, this.SelectCommand.ActiveReader);
            return sourceRows;
        }

        /// <summary>
        /// The table of the set that a fill from srcTable goes to, through the table mappings.
        /// </summary>
        private DataTable FilledTable(DataSet dataSet, string srcTable)
        {
            // A mapping wins over the raw name. For example, a mapping from "Table" to "Orders"
            // makes a fill of "Table" resolve to dataSet.Tables["Orders"].
            return dataSet.Tables[this.TableMappings.Contains(srcTable) ? this.TableMappings[srcTable].DataSetTable : srcTable];
        }

        /// <summary>
        /// Walks the columns by the reader's field ordinals, so column i of the table must match
        /// field i of the reader. With FieldCount 5 and VisibleFieldCount 3, columns 3 and 4 become
        /// hidden. A visible field whose tableOrdinal is -1 becomes read-only. With zero fields,
        /// only the view's permissions are set.
        /// </summary>
        private void SetColumnStyle(DataTable dataTable, ObbetecDataReader reader)
        {
            int index = 0;
            if (index < reader.FieldCount)
            {
                do
                {
                    if (index >= reader.VisibleFieldCount)
                        dataTable.Columns[index].ColumnMapping = MappingType.Hidden;
                    else if (reader.Fields[index].tableOrdinal == -1)
                        dataTable.Columns[index].ReadOnly = true;
                    ++index;
                } while (index < reader.FieldCount);
            }
            // The default view takes its permissions straight from the reader, so data-bound
            // controls follow what the reader allows.
            dataTable.DefaultView.AllowNew = reader.AllowAdd;
            dataTable.DefaultView.AllowEdit = reader.AllowEdit;
            dataTable.DefaultView.AllowDelete = reader.AllowDelete;
        }

        /// <summary>
        /// Missing commands are built before the base update runs, because the base update executes
        /// whichever insert, update or delete command each row needs.
        /// </summary>
        protected override int Update(DataRow[] dataRows, DataTableMapping tableMapping)
        {
            this.InitializeCommandBuilder();
            return base.Update(dataRows, tableMapping);
        }

        /// <summary>
        /// Returns at once once a builder exists, so commands are generated at most once per select
        /// command. It also returns when there is no active reader. A command the caller has
        /// already set is kept. For example, if the reader allows add and edit and InsertCommand is
        /// preset, the builder is first made at the update step, only UpdateCommand is generated,
        /// and DeleteCommand stays null.
        /// </summary>
        private void InitializeCommandBuilder()
        {
            if (this.builder != null || this.SelectCommand.ActiveReader == null)
                return;
            if (this.SelectCommand.ActiveReader.AllowAdd && this.InsertCommand == null)
            {
                if (this.builder == null)
                    this.builder = new ObbetecCommandBuilder(this.SelectCommand);
                this.InsertCommand = this.builder.PrepareInsertCommand();
            }
            if (this.SelectCommand.ActiveReader.AllowDelete && this.DeleteCommand == null)
            {
                if (this.builder == null)
                    this.builder = new ObbetecCommandBuilder(this.SelectCommand);
                this.DeleteCommand = this.builder.MakeDeleteCommand();
            }
            if (!this.SelectCommand.ActiveReader.AllowEdit || this.UpdateCommand != null)
                return;
            if (this.builder == null)
                this.builder = new ObbetecCommandBuilder(this.SelectCommand);
            this.UpdateCommand = this.builder.MakeUpdateCommand();
        }

        /// <summary>
        /// Calls only the handlers added through RowUpdating. The cast holds because the base
        /// adapter obtains its event args from CreateRowUpdatingEvent.
        /// </summary>
        protected override void OnRowUpdating(RowUpdatingEventArgs args)
        {
            ObbetecRowUpdatingEventHandler handler = (ObbetecRowUpdatingEventHandler)this.Events[ObbetecDataAdapter.EventRowUpdating];
            if (handler != null)
                handler(this, (ObbetecRowUpdatingEventArgs)args);
        }

        protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
        {
            return new ObbetecRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
        }

        /// <summary>
        /// One key object per event identifies that event's handler list in each adapter's Events
        /// collection.
        /// </summary>
        private static object EventRowUpdating = new object();
        private static object EventRowUpdated = new object();

        public event ObbetecRowUpdatingEventHandler RowUpdating
        {
            add
            {
                this.Events.AddHandler(ObbetecDataAdapter.EventRowUpdating, value);
            }
            remove
            {
                this.Events.RemoveHandler(ObbetecDataAdapter.EventRowUpdating, value);
            }
        }

        public event ObbetecRowUpdatedEventHandler RowUpdated
        {
            add
            {
                this.Events.AddHandler(ObbetecDataAdapter.EventRowUpdated, value);
            }
            remove
            {
                this.Events.RemoveHandler(ObbetecDataAdapter.EventRowUpdated, value);
            }
        }

        /// <summary>
        /// Handlers run first, and then the check below reads args.Status, so a handler's status
        /// change is seen. Resetting parameters after UpdateRow leaves the command ready for the
        /// next row that reuses it.
        /// </summary>
        protected override void OnRowUpdated(RowUpdatedEventArgs args)
        {
            ObbetecRowUpdatedEventHandler handler = (ObbetecRowUpdatedEventHandler)this.Events[ObbetecDataAdapter.EventRowUpdated];
            if (handler != null)
                handler(this, (ObbetecRowUpdatedEventArgs)args);
            // Deleted rows and rows whose update failed have nothing to read back, so they are
            // skipped.
            if (args.StatementType == StatementType.Delete || args.Status == UpdateStatus.ErrorsOccurred)
                return;
            ObbetecCommand command = (ObbetecCommand)args.Command;
            command.UpdateRow(args.Row);
            command.ResetParameters();
        }

        /// <summary>
        /// Supplies the typed args that the casts in OnRowUpdated and in handlers rely on.
        /// </summary>
        protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
        {
            return new ObbetecRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
        }
    }
}
