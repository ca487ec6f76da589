/*
 * Builds insert, update and delete commands for the tables behind the columns of a command's open
 * data reader. The constructor calls FillSchema at once, so the command must already have an
 * active reader or construction throws. FillSchema groups the reader's fields by table ordinal
 * into one TABLE_SCHEMA per table, then has each read its schema through the command's connection.
 * The Make and Prepare methods walk those schemas and let each one extend a single command passed
 * from one table to the next. Hashtable order is not defined, so with several tables the order in
 * which they contribute is not fixed.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    public class ObbetecCommandBuilder : IDisposable
    {
        private ObbetecCommand command;
        /// <summary>
        /// Maps a table ordinal, boxed as ulong, to the TABLE_SCHEMA that collects that table's
        /// fields.
        /// </summary>
        private Hashtable tables;
        private int ntables;

        public ObbetecCommandBuilder(ObbetecCommand _command)
        {
            tables = new Hashtable();
            ntables = 0;
            command = _command;
            FillSchema();
        }

        private void ReleaseUnmanagedResources()
        {
            IDisposable disposable = tables as IDisposable;

            if (disposable != null)
                disposable.Dispose();
        }

        /* Description: -Reads table schema from database to managed objects.
         */
        public void FillSchema()
        {
            ObbetecDataReader reader = command.ActiveReader;
            ObbetecConnection conn = command.Connection;

            if (reader == null) throw new InvalidOperationException("There is no open DataReader associated with this Command.");

            ObbetecDbField[] fields = reader.Fields;
            int tableOrdinal;
            TABLE_SCHEMA tableSchema;

            // Fields whose tableOrdinal is -1 belong to no table and are skipped; for example,
            // ordinals 0, 0, 1, -1 give two schemas, and the first holds two fields.
            for (int i = 0; i < fields.Length; i++)
                if ((tableOrdinal = fields[i].tableOrdinal) != -1)
                {
                    // The lookup and the Add both use a ulong key, because a boxed int key never
                    // equals a boxed ulong.
                    tableSchema = (TABLE_SCHEMA)tables[(ulong)tableOrdinal];

                    if (tableSchema == null)
                    {
                        ulong ordinal = (ulong)fields[i].tableOrdinal;
                        tableSchema = new TABLE_SCHEMA(ref ordinal);
                        tables.Add((ulong)fields[i].tableOrdinal, tableSchema);
                    }

                    tableSchema.AddField(fields[i]);
                }

            IDictionaryEnumerator enumer = tables.GetEnumerator();

            // Schemas are read only after every field has been grouped, so each table sees its
            // full field list.
            if (enumer.MoveNext()) do { ((TABLE_SCHEMA)enumer.Value).ReadDbSchema(conn); } while (enumer.MoveNext());
        }

        /* Description: -Make INSERT sql statement.
         */
        public void MakeInsert(ObbetecCommand cmd)
        {
            IDictionaryEnumerator enumer = tables.GetEnumerator();
            // The command starts with empty text, and then every table's MakeInsert receives the
            // same command.
            cmd.CommandText = "";

            if (enumer.MoveNext()) do { ((TABLE_SCHEMA)enumer.Value).MakeInsert(cmd); } while (enumer.MoveNext());
        }

        /* Description: -Bind parameters and values for OBBETEC Insert Command. 
         */
        public ObbetecCommand PrepareInsertCommand()
        {
            ObbetecCommand cmd = null;
            IDictionaryEnumerator enumer = tables.GetEnumerator();

            // Each table receives the command built so far, which is null for the first; with no
            // tables the result stays null.
            if (enumer.MoveNext()) do { cmd = ((TABLE_SCHEMA)enumer.Value).PrepareInsertCommand(command.Connection, cmd); } while (enumer.MoveNext());

            // With no updatable table there is no insert command, and the adapter refuses new rows.
            if (cmd != null)
                cmd.SetBuilder(this);

            return cmd;
        }

        /* Description: -Make DELETE sql statement.
         */
        public ObbetecCommand MakeDeleteCommand()
        {
            ObbetecCommand cmd = null;
            IDictionaryEnumerator enumer = tables.GetEnumerator();

            // This follows the same pattern as the insert path and returns null when the reader
            // had no table columns.
            if (enumer.MoveNext()) do { cmd = ((TABLE_SCHEMA)enumer.Value).MakeDeleteCommand(command.Connection, cmd); } while (enumer.MoveNext());

            return cmd;
        }

        /* Description: -Make UPDATE sql statement.
         */
        public ObbetecCommand MakeUpdateCommand()
        {
            ObbetecCommand cmd = null;
            IDictionaryEnumerator enumer = tables.GetEnumerator();

            if (enumer.MoveNext()) do { cmd = ((TABLE_SCHEMA)enumer.Value).MakeUpdateCommand(command.Connection, cmd); } while (enumer.MoveNext());

            return cmd;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] Boolean disposing)
        {
            if (disposing)
            {
                IDisposable disposable = tables as IDisposable;

                if (disposable != null)
                    disposable.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }
    }
}
