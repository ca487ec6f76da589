using System;
using System.Data.OleDb;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Adapts the base command builder to Obbetec commands, parameters and row-updating events.
    /// </summary>
    public class ObbetecDbCommandBuilder : DbCommandBuilder
    {
        public ObbetecDbCommandBuilder(ObbetecDataAdapter adapter)
        {
            // The flag is set only after construction succeeds, so a throwing InternalConstruction
            // disposes the half-built builder.
            bool constructed = false;
            try
            {
                InternalConstruction(adapter);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Dispose(true);
                }
            }
        }

        public ObbetecDbCommandBuilder()
        {
            bool constructed = false;
            try
            {
                InternalConstruction(null);
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    Dispose(true);
                }
            }
        }

        /* Description: -Specifies obbetec data adapter to use for this 
         *               CommandBuilder instance.
         */
        public new ObbetecDataAdapter DataAdapter
        {
            get
            {
                return (ObbetecDataAdapter)base.DataAdapter;
            }
            set
            {
                base.DataAdapter = value;
            }
        }

        /// <summary>
        /// Overridden only to pass through; InternalConstruction sets brackets as the defaults.
        /// </summary>
        public override string QuotePrefix
        {
            get
            {
                return base.QuotePrefix;
            }
            set
            {
                base.QuotePrefix = value;
            }
        }

        public override string QuoteSuffix
        {
            get
            {
                return base.QuoteSuffix;
            }
            set
            {
                base.QuoteSuffix = value;
            }
        }

        public new ObbetecCommand GetInsertCommand([MarshalAs(UnmanagedType.U1)]
        Boolean useColumnsForParameterNames)
        {
            return (ObbetecCommand)base.GetInsertCommand(useColumnsForParameterNames);
        }

        public new ObbetecCommand GetInsertCommand()
        {
            return (ObbetecCommand)base.GetInsertCommand();
        }

        public new ObbetecCommand GetUpdateCommand([MarshalAs(UnmanagedType.U1)]
        Boolean useColumnsForParameterNames)
        {
            return (ObbetecCommand)base.GetUpdateCommand(useColumnsForParameterNames);
        }

        public new ObbetecCommand GetUpdateCommand()
        {
            return (ObbetecCommand)base.GetUpdateCommand();
        }

        public new ObbetecCommand GetDeleteCommand([MarshalAs(UnmanagedType.U1)]
        Boolean useColumnsForParameterNames)
        {
            return (ObbetecCommand)base.GetDeleteCommand(useColumnsForParameterNames);
        }

        public new ObbetecCommand GetDeleteCommand()
        {
            return (ObbetecCommand)base.GetDeleteCommand();
        }

        /// <summary>
        /// Identifiers are returned unchanged, so names containing spaces or reserved words are not
        /// wrapped in QuotePrefix and QuoteSuffix.
        /// </summary>
        public override string QuoteIdentifier(string unquotedIdentifier)
        {
            return unquotedIdentifier;
        }

        public override string UnquoteIdentifier(string quotedIdentifier)
        {
            return quotedIdentifier;
        }

        /// <summary>
        /// Gives the parameter its column's provider type from the schema. The base class reuses a
        /// parameter for another column when it builds a command for a row.
        /// </summary>
        protected override void ApplyParameterInfo([In] System.Data.Common.DbParameter parameter, [In] System.Data.DataRow row, [In] System.Data.StatementType statementType, [MarshalAs(UnmanagedType.U1)] Boolean whereClause)
        {
            ((ObbetecParameter)parameter).ObbetecType = (ObbetecDbType)Enum.Parse(typeof(ObbetecDbType), (string)row[SchemaTableColumn.ProviderType]);
        }

        protected override string GetParameterName(string parameterName)
        {
            return String.Format("@{0}", parameterName);
        }

        protected override string GetParameterName(int parameterOrdinal)
        {
        
            // Ordinal names take the form @p0, @p1 and so on.
            return String.Format("@p{0}", parameterOrdinal);

        }

        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            // Placeholders in the SQL text must match the parameter names exactly, so both use the
            // @pN form.
            return GetParameterName(parameterOrdinal);
        }

        /// <summary>
        /// The base calls this with its current adapter to detach from it, and with a new one to
        /// attach. The handler is kept in a field so the same delegate instance can be removed.
        /// </summary>
        protected override void SetRowUpdatingHandler([In] System.Data.Common.DbDataAdapter adapter)
        {
            if (adapter == base.DataAdapter)
            {
                ((ObbetecDataAdapter)adapter).RowUpdating -= rowUpdatingHandler;
                return;
            }
            rowUpdatingHandler = new ObbetecRowUpdatingEventHandler(RowUpdatingHandler);

            ((ObbetecDataAdapter)adapter).RowUpdating += rowUpdatingHandler;
        }

        private void InternalConstruction(ObbetecDataAdapter adapter)
        {
            DataAdapter = adapter;
            QuotePrefix = "[";
            QuoteSuffix = "]";
            // OverwriteChanges makes generated WHERE clauses use only key columns, not every
            // original value.
            ConflictOption = ConflictOption.OverwriteChanges;
        }

        private ObbetecRowUpdatingEventHandler rowUpdatingHandler;

        /// <summary>
        /// Forwards Obbetec events to the base class, which fills in the generated command for
        /// each row.
        /// </summary>
        void RowUpdatingHandler(object sender, ObbetecRowUpdatingEventArgs e)
        {
            base.RowUpdatingHandler(e);
        }
    };
}
