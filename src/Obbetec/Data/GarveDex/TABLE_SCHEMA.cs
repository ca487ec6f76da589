/*
 * Holds the columns of one table, keyed by ordinal, and turns them into parameterized INSERT,
 * UPDATE and DELETE text for ObbetecCommand. AddField fills the column map. ReadDbSchema then
 * reads the catalog, table name and keys from the system tables and fills each column's base name,
 * default and nullability. It may also mark the table read-only or closed to inserts.
 * PrepareInsertCommand must run before MakeInsert: it clears CommandText and adds parameters named
 * p<table_id><n>, which MakeInsert finds again by walking the same Hashtable. The column map must
 * not change between the two calls. The Make methods append, so several tables' statements can
 * share one command.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using System.Data.Common;

namespace Obbetec.Data.GarveDex
{
    class TABLE_SCHEMA
    {
        /// <summary>
        /// Set when AddField sees a repeated ordinal or when ReadDbSchema cannot match the keys.
        /// Further AddField and ReadDbSchema work then stops, and PrepareInsertCommand,
        /// MakeDeleteCommand and MakeUpdateCommand return null.
        /// </summary>
        private bool read_only;                //* cannot be updated
        /// <summary>
        /// Cleared by ReadDbSchema when the table has a column outside this map that is not
        /// nullable, has no default and is not auto; PrepareInsertCommand then returns null.
        /// </summary>
        private bool allow_add;                //* can be inserted

        private ulong table_id;
        private string table_name;
        private string catalog;              //* schema name
        /// <summary>
        /// Number of key columns: 1 when ##rid serves as the key, otherwise the count read from the
        /// key string.
        /// </summary>
        private int nprimary_keys;           //* count of privary key fields
        /// <summary>
        /// Maps a boxed Int16 ordinal to its ObbetecDbField. Lookups must also use Int16 keys,
        /// because a boxed int of the same value is a different key.
        /// </summary>
        private Hashtable columns;       //* entry points of fields



        /// <summary>
        /// Only reads the id; catalog and key count keep their defaults until ReadDbSchema runs.
        /// </summary>
        public TABLE_SCHEMA(ref ulong _table_id)
        {
            table_name = null;
            read_only = false;
            allow_add = true;
            table_id = _table_id;
            columns = new Hashtable();

        }

        /// <summary>
        /// Appends an INSERT to CommandText. It finds each column's parameter by the name that
        /// PrepareInsertCommand gave it, which adds none for a hidden or blob column. A null
        /// command does nothing.
        /// </summary>
        public void MakeInsert(ObbetecCommand command)
        {
            if (command != null)
            {
                ObbetecDbField field;
                ObbetecParameter parameter;
                int i = 0;
                string sqlParams, sqlValues, sqlCommand;
                IDictionaryEnumerator enumerator;
                string SQL = string.Format("INSERT INTO [{0}.{1}]", catalog, table_name);
                bool first = true;
                sqlCommand = "";
                sqlParams = "(";
                sqlValues = "VALUES(";
                // i counts every column, including those without a parameter, so each number
                // matches the one PrepareInsertCommand gave in the same walk.
                for (enumerator = columns.GetEnumerator(); enumerator.MoveNext(); ++i)
                {
                    bool isMagicNull = false;

                    // Columns without a parameter, such as hidden or blob ones, are skipped but
                    // still use up their number.
                    int index = command.Parameters.IndexOf(String.Format("p{0}{1}", table_id, i));
                    if (index < 0)
                        continue;
                    parameter = command.Parameters[index];
                    field = (ObbetecDbField)enumerator.Value;

                    // _Direction is recomputed from Direction on every call, so changes made by an
                    // earlier call do not carry over.
                    parameter._Direction = parameter.Direction;
                    // An InputOutput parameter, made for a defaulted non-nullable column, becomes
                    // Output when it has no value, so the server applies the default. With a value
                    // it becomes a plain Input.
                    if (parameter._Direction == ParameterDirection.InputOutput)
                    {
                        if (parameter.Value == null || parameter.Value.GetType() == typeof(DBNull))
                        {
                            if (field.isDefault == true && field.isNullable == false)
                            {
                                isMagicNull = true;
                                parameter._Direction = ParameterDirection.Output;
                            }
                            else
                            {
                                parameter._Direction = ParameterDirection.Input;
                            }
                        }
                        else
                            parameter._Direction = ParameterDirection.Input;
                    }

                    // Only visible, non-blob columns sent as input enter the column and VALUES
                    // lists; UniqueIdentifier parameters are Output and stay out.
                    if (field.visible && parameter._Direction != ParameterDirection.Output &&
                        field.obbetecDataType != ObbetecDbType.Blob)
                    {
                        var obbetecFieldNameQuery = new StringBuilder();
                        if (first)
                            first = false;
                        else
                        {
                            sqlParams += ",";
                            sqlValues += ",";
                        }
                        var fieldName = field.@baseName;
                        var obbetecFieldNameParameter =  String.Format("@p{0}{1}", table_id, i);

                        obbetecFieldNameQuery.Append("[").Append(fieldName).Append("]");

                        sqlParams += obbetecFieldNameQuery;
                        sqlValues += obbetecFieldNameParameter;
                    }

                    // An Input column adds nothing more here. An Output UniqueIdentifier declares
                    // its variable from scope_identity(). A defaulted column left empty, or any
                    // other Output column, declares it from last_row on its base name. Example:
                    // table_id 42, column 3 declares @p423.
                    if (isMagicNull == false &&
                        (parameter._Direction != ParameterDirection.Output ||
                         field.obbetecDataType == ObbetecDbType.UniqueIdentifier))
                    {
                        if (parameter._Direction == ParameterDirection.Output)
                        {
                            sqlCommand += String.Format("\nDECLARE @p{0}{1} {2}\nSET @p{0}{1}=scope_identity()\n",
                                                        table_id, i,
                                                        TypeConverter.GetObbetecDBType(field.obbetecDataType, field.precision, field.scale));
                        }
                    }
                    else
                    {
                        sqlCommand += String.Format("\nDECLARE @p{0}{1} {3}\nSET @p{0}{1}=last_row({2})\n",
                                                    table_id, i, field.baseName,
                                                    TypeConverter.GetObbetecDBType(field.obbetecDataType, field.precision, field.scale));
                    }
                }
                // Gives INSERT INTO [catalog.table]([a],[b]) VALUES(@p420,@p421) followed by the
                // DECLARE/SET lines, appended to whatever text the command already holds.
                SQL += sqlParams + ") " + sqlValues + ") \n" + sqlCommand;
                command.CommandText += SQL;
            }
        }

        public ObbetecCommand PrepareInsertCommand(ObbetecConnection conn, ObbetecCommand command)
        {
            if (read_only || !allow_add)
                return null;
            if (command == null)
                command = new ObbetecCommand();

            int i = 0;
            IDictionaryEnumerator enm;
            for (enm = columns.GetEnumerator(); enm.MoveNext(); ++i)
            {
                ObbetecDbField field = (ObbetecDbField)enm.Value;
                ParameterDirection direction = ParameterDirection.Input;

                switch (field.obbetecDataType)
                {
                    // A UniqueIdentifier column always gets an Output parameter, even when hidden,
                    // so MakeInsert can fill it from scope_identity().
                    case ObbetecDbType.UniqueIdentifier:
                        {
                            ObbetecParameter param;
                            param = new ObbetecParameter();
                            param.ParameterName = String.Format("p{0}{1}", table_id, i);
                            param.ObbetecType = field.obbetecDataType;
                            param.Direction = ParameterDirection.Output;
                            param._Direction = param.Direction;

                            param.SourceColumn = field.fieldName;
                            param.SourceVersion = DataRowVersion.Current;
                            command.Parameters.Add(param);
                            break;
                        }
                    default:
                        // A defaulted non-nullable column becomes InputOutput so that MakeInsert
                        // decides per row whether to send the value or let the default apply.
                        if (field.isDefault && !field.isNullable)
                            direction = ParameterDirection.InputOutput;

                        // Hidden and blob columns get no parameter but still consume a number from
                        // i.
                        if (field.visible && field.obbetecDataType != ObbetecDbType.Blob)
                        {
                            ObbetecParameter param;
                            param = new ObbetecParameter();
                            param.ParameterName = String.Format("p{0}{1}", table_id, i);
                            param.ObbetecType = field.obbetecDataType;
                            param.Direction = direction;
                            param._Direction = param.Direction;
                            param.SourceColumn = field.fieldName;
                            param.SourceVersion = DataRowVersion.Current;
                            command.Parameters.Add(param);
                        }
                        break;
                }
            }

            command.Connection = conn;
            // Clears the text that MakeInsert then appends to, so this call must come first.
            command.CommandText = "";

            return command;
        }

        public ObbetecCommand MakeDeleteCommand(ObbetecConnection conn, ObbetecCommand command)
        {
            if (read_only)
                return null;

            if (command == null)
                command = new ObbetecCommand();

            ObbetecParameter param;
            int i = 0;
            IDictionaryEnumerator enumerator;
            string SQL, sqlCommand;
            SQL = String.Format("DELETE FROM [{0}.{1}] ", catalog, table_name);
            sqlCommand = @"WHERE";
            bool first = true;
            for (enumerator = columns.GetEnumerator(); enumerator.MoveNext(); )
            {
                ObbetecDbField field = (ObbetecDbField)enumerator.Value;
                if (field.isPrimaryKey)
                {
                    if (first)
                        first = false;
                    else
                        sqlCommand += " AND ";
                    sqlCommand += String.Format(" [{0}]=@p{1}{2}", field.baseName, table_id, i);

                    param = new ObbetecParameter();
                    param.ParameterName = String.Format("p{0}{1}", table_id, i++);
                    param.ObbetecType = field.obbetecDataType;
                    param.Direction = ParameterDirection.Input;
                    param.SourceColumn = field.fieldName;
                    param.SourceVersion = DataRowVersion.Original;
                    command.Parameters.Add(param);
                }
            }

            SQL += sqlCommand + "\n";
            command.Connection = conn;
            command.CommandText += SQL;

            return command;
        }

        /// <summary>
        /// Returns null when read-only; otherwise appends an UPDATE whose SET lists visible
        /// non-blob columns from their Current values and whose WHERE matches key columns on their
        /// Original values.
        /// </summary>
        public ObbetecCommand MakeUpdateCommand(ObbetecConnection conn, ObbetecCommand command)
        {
            if (read_only)
                return null;

            if (command == null)
                command = new ObbetecCommand();

            ObbetecDbField field;
            int i = 0;
            ObbetecParameter param;
            IDictionaryEnumerator enm;
            string SQL = String.Format("UPDATE [{0}.{1}]\n ", catalog, table_name);
            string sqlSet = "SET\n";
            string sqlWhere = "\nWHERE\n";
            string selectLastRows = "";
            bool firstSet = true;
            bool firstWhere = true;
            for (enm = columns.GetEnumerator(); enm.MoveNext(); )
            {
                field = (ObbetecDbField)enm.Value;

                if (field.visible && field.obbetecDataType != ObbetecDbType.Blob)
                {
                    // A partition column is left out of SET; its parameter is Output and its
                    // variable is filled by a DECLARE/SET from last_row.
                    if (field.isPartitionField == false)
                    {
                        if (firstSet)
                            firstSet = false;
                        else
                            sqlSet += ",";
                        sqlSet += String.Format("[{0}]=@p{1}{2}", field.baseName,
                                                table_id, i);
                    }

                    param = new ObbetecParameter();
                    param.ParameterName = String.Format("p{0}{1}", table_id, i);
                    param.ObbetecType = field.obbetecDataType;
                    param.Direction = field.isPartitionField ? ParameterDirection.Output : ParameterDirection.Input;
                    param.SourceColumn = field.fieldName;
                    param.SourceVersion = DataRowVersion.Current;
                    command.Parameters.Add(param);

                    if (field.isPartitionField)
                    {
                        selectLastRows += String.Format("\nDECLARE @p{0}{1} {3}" +
                                                        "\nSET @p{0}{1}=last_row({2})\n", table_id, i,
                                                        field.BaseName,
                                                        TypeConverter.GetObbetecDBType(field.FieldObbetecType,
                                                                                       field.Precision,
                                                                                       field.Scale));
                    }
                    // i advances once per parameter, so a column that is both visible and a key
                    // uses two numbers. Example: table_id 7, visible key A walked before visible B
                    // gives A @p70 in SET and @p71 in WHERE, and B @p72.
                    i++;
                }

                if (field.isPrimaryKey)
                {
                    if (firstWhere)
                        firstWhere = false;
                    else
                        sqlWhere += " AND ";
                    sqlWhere += String.Format(" [{0}]=@p{1}{2}", field.baseName, table_id, i);

                    param = new ObbetecParameter();
                    param.ParameterName = String.Format("p{0}{1}", table_id, i);
                    param.ObbetecType = field.obbetecDataType;
                    // A UniqueIdentifier key is InputOutput, and its variable is also declared
                    // from last_row.
                    param.Direction = field.obbetecDataType != ObbetecDbType.UniqueIdentifier
                                          ? ParameterDirection.Input
                                          : ParameterDirection.InputOutput;
                    param.SourceColumn = field.fieldName;
                    param.SourceVersion = DataRowVersion.Original;
                    command.Parameters.Add(param);

                    if (field.obbetecDataType == ObbetecDbType.UniqueIdentifier)
                    {
                        selectLastRows += String.Format("\nDECLARE @p{0}{1} {3}" +
                                                        "\nSET @p{0}{1}=last_row({2})\n", table_id, i,
                                                        field.BaseName,
                                                        TypeConverter.GetObbetecDBType(field.obbetecDataType,
                                                                                       field.Precision,
                                                                                       field.Scale));
                    }
                    i++;
                }
            }
            SQL = SQL + sqlSet + sqlWhere +
                  "\n" + selectLastRows + "\n";
            command.Connection = conn;
            command.CommandText += SQL;

            return command;
        }

        public void AddField(ObbetecDbField _field)
        {
            if (table_id < 20) /* system tables */
                return;

            // Only fields of this table are kept, and only while the table is not read-only.
            if (_field.tableOrdinal == Convert.ToInt64(table_id) && !read_only)
            {
                short ordinal = Convert.ToInt16(_field.ordinal);

                if (!columns.ContainsKey(ordinal))
                {
                    columns.Add(ordinal, _field);
                }
                else
                {
                    read_only = true;
                }
            }
        }

        public void ReadDbSchema(ObbetecConnection conn)
        {
            ObbetecDataReader reader;
            int i;
            ObbetecDbField field;
            String pk;
            bool need_free = false;

            // Skipped when read-only; a closed connection is opened first.
            if (!read_only)
            {
                if (conn.State == ConnectionState.Closed)
                {
                    need_free = true;
                    conn.Open();
                }

                // Each row describes one column of the table: 0 catalog, 1 table name, 2 key
                // string, 3 column id, 4 column name, 5 nullable, 6 has a default, 7 is auto.
                ObbetecCommand cmd = new ObbetecCommand(@"SELECT t2.name,t1.name tablename, t3.keys ,
                                                       t4.id,t4.name columnname, 
                                                       nullable,
                                                       case 
                                                       when [default] != '' or [default_func] != -1 then 1 
                                                       when 1=1 then 0 
                                                       end as isdefault, 
                                                       case 
                                                       when t4.type = 32768 then 1 
                                                       when 1=1 then 0 
                                                       end as isauto 
                                                       FROM system.systables t1 
                                                       join system.syscatalogs t2 on (t1.catalog_id = t2.id)
                                                       join system.sysindexes t3 on (t1.id = t3.table_id) 
                                                       join system.syscolumns t4 on (t1.id = t4.table_id)
                                                       where id=@tableId", conn);
                // table_id is a ulong, so this parameter is typed BigInt.
                cmd.Parameters.Add(new ObbetecParameter("tableId", table_id));
                cmd.Prepare();
                reader = cmd.ExecuteReader();

                if (need_free)
                    conn.Close();

                if (reader.Read())
                {
                    bool firstRow = true;
                    do
                    {
                        // Table-level values repeat on every row and are read only from the first.
                        if (firstRow)
                        {
                            catalog = reader.GetString(0);
                            table_name = reader.GetString(1);
                            pk = reader.GetString(2);
                            // With no key string, a key column named ##rid serves as the single
                            // key; without one the table becomes read-only.
                            if (pk == "")
                            {
                                IDictionaryEnumerator enm;
                                for (enm = columns.GetEnumerator(); enm.MoveNext(); )
                                {
                                    field = (ObbetecDbField)enm.Value;
                                    if (field.isPrimaryKey && field.fieldName == "##rid")
                                    {
                                        field.baseName = "##rid";
                                        nprimary_keys = 1;
                                        break;
                                    }
                                }
                                if (nprimary_keys != 1)
                                {
                                    read_only = true;
                                    reader.Close();
                                    return;
                                }
                            }
                            else
                            {
                                // Each element is a column ordinal, converted to Int16 to match
                                // the map's keys. The loop stops at the first empty element, and
                                // every ordinal before it must map to a key column. Example:
                                // "1|3|" checks ordinals 1 and 3 and sets nprimary_keys to 2.
                                string[] keys = pk.Split('|');
                                ObbetecDbField field2;
                                i = 0;
                                if (keys.Length > 0)
                                {
                                    for (; keys[i] != ""; i++)
                                    {
                                        field2 = (ObbetecDbField)columns[Convert.ChangeType(keys[i], typeof(Int16))];
                                        if (field2 == null || !field2.isPrimaryKey)
                                        {
                                            read_only = true;
                                            reader.Close();
                                            return;
                                        }
                                    }
                                }
                                nprimary_keys = i;
                            }
                            firstRow = false;
                        }
                        // A column of the table that AddField did not record comes back null here.
                        field = (ObbetecDbField)columns[reader.GetInt16(3)];
                        if (field == null)
                        {
                            // Such a column that is not nullable, has no default and is not auto
                            // would need a value that no generated insert supplies, so inserts are
                            // turned off.
                            if (0 == reader.GetInt16(5) && 0 == reader.GetInt16(6) && 0 == reader.GetInt16(7))
                            {
                                allow_add = false;
                            }
                            // In a do-while, continue jumps to the while test, so the next row is
                            // still read.
                            continue;
                        }
                        // The server's column name, default flag and nullability replace what
                        // AddField brought in; PrepareInsertCommand and MakeInsert choose
                        // directions from isDefault and isNullable.
                        field.baseName = reader.GetString(4);
                        field.isDefault = reader.GetInt16(6) != 0;
                        field.isNullable = reader.GetInt16(5) != 0;
                    } while (reader.Read());
                }
                reader.Close();
            }
        }

    }
}
