/*
 * Exposes the rows of a native recordset through the ADO.NET DbDataReader contract, forward-only
 * and with one result set. The expected order is: construct the reader with a recordset and a
 * connection, call ReadFields once to load column metadata and query statistics, then call Read
 * repeatedly. Each successful Read decodes every column of the current row from a native scratch
 * buffer into the managed field objects, and the typed getters only convert or cast those cached
 * values. The reader holds one reference on the connection and disposes the recordset, the scratch
 * buffer and a pinned handle through ReleaseResources, which Close and Dispose both reach. Errors
 * the server reports while a row is decoded surface as a ServerException built from the
 * connection's message area.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Transactions;


namespace Obbetec.Data.GarveDex
{
    public class ObbetecDataReader : DbDataReader
    {
        public String v;
        /// <summary>
        /// Pins the string stored in v so that address stays a fixed location; ReleaseResources
        /// frees it, but only in the same branch that frees the native buffer.
        /// </summary>
        public GCHandle handle;
        public System.IntPtr address;
        public DbEnumerator dbEnumerator;

        /// <summary>
        /// Capacity in bytes of the native scratch buffer. It starts at 8192, grows in ReadValues
        /// when a field needs more, and never shrinks while the reader is open.
        /// </summary>
        private int buffsize;
        private IntPtr buffer;
        private bool isClosed;
        private int fieldCount;
        private int recordsetCount;
        private long recordsAffected;
        private bool allowAdd;
        private bool allowEdit;
        private bool allowDelete;
        private bool hasRows;
        private ushort query_priority;
        private ushort throttle_priority;
        private uint quants_0;
        private uint quants_1;
        private uint quants_2;
        private uint quants_3;
        private uint mempages;
        private uint diskpages;
        private double cpu_time;
        /// <summary>
        /// Zero until the first row is decoded; Read uses this to tell the first call, which must
        /// not advance the recordset, from later calls.
        /// </summary>
        private long recordsRead;
        /// <summary>
        /// Stays null until ReadFields runs, and every ordinal getter indexes it, so ReadFields
        /// must be called before Read or any getter.
        /// </summary>
        private ObbetecDbField[] fields;
        private CRecordset recordset;
        private CConnectionInternal connection;
        /// <summary>
        /// Counts only columns whose visibility mask has bit 2 clear (see ReadFields); FieldCount
        /// still includes hidden columns.
        /// </summary>
        private int visibleFieldCount;

        /// <summary>
        /// Takes one reference on the connection and allocates the unmanaged buffer and pinned
        /// handle. Field metadata is not loaded here; the caller must call ReadFields afterwards.
        /// </summary>
        internal ObbetecDataReader(CRecordset rs, CConnectionInternal conn)
        {
            bool failed = true;
            try
            {
                this.recordset = rs;
                this.connection = conn;
                // The reader counts itself as a holder of the connection. Close and
                // ReleaseResources each call Release and then null the field, so at most one
                // Release follows this increment.
                this.connection.ref_count = (this.connection.ref_count + 1);
                this.isClosed = false;
                this.fieldCount = 0;
                this.visibleFieldCount = 0;
                this.recordsRead = 0L;
                this.dbEnumerator = null;
                this.buffsize = 8192;
                // AllocHGlobal throws OutOfMemoryException on failure, which leaves failed set and
                // triggers the cleanup in the finally block.
                this.buffer = Marshal.AllocHGlobal(this.buffsize);
                String str = "ssssssssssssssssssssssssssssssssssss";
                v = str;
                this.handle = GCHandle.Alloc(str, GCHandleType.Pinned);
                this.address = this.handle.AddrOfPinnedObject();
                failed = false;
            }
            finally {
                // If any step above throws, the base disposal runs before the exception propagates
                // to the caller.
                if (failed)
                    base.Dispose(true);
            }
        }

        private void DisposeManaged()
        {
            this.ReleaseResources();
        }

        /// <summary>
        /// Each resource is nulled or zeroed after release, so a second call does nothing. Close
        /// calls it after releasing the connection and recordset, so the native buffer and pinned
        /// handle are freed here.
        /// </summary>
        private void ReleaseResources()
        {
            if (this.connection != null)
            {
                this.connection.Release();
                this.connection = null;
            }
            if (this.recordset != null)
            {
                this.recordset.Dispose();
                this.recordset = null;
            }
            if (this.buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.buffer);
                this.buffer = IntPtr.Zero;
                this.buffsize = 0;
                this.handle.Free();
            }
        }

        /// <summary>
        /// Builds one schema row per field from the metadata ReadFields loaded. If ReadFields has
        /// not run, Fields is null and an empty table with only the column definitions is returned.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            DataTable schemaTable = this.GenerateSchemaTableStructure();
            if (this.Fields != null)
            {
                schemaTable.BeginLoadData();
                foreach (ObbetecDbField field in this.Fields)
                {
                    DataRow row = schemaTable.NewRow();
                    // The schema columns are typed string, so the boolean flags are stored as the
                    // text "True" or "False" rather than as bool values.
                    row[SchemaTableColumn.AllowDBNull] = field.isNullable ? "True" : "False";
                    row[SchemaTableColumn.BaseColumnName] = field.baseName;
                    // Runs one scalar query per column on this reader's connection, so a schema
                    // for N columns costs N round trips.
                    row[SchemaTableColumn.BaseTableName] = this.GetBaseTableName(field.tableOrdinal);
                    row[SchemaTableColumn.ColumnName] = field.fieldName;
                    row[SchemaTableColumn.ColumnOrdinal] = (short)field.ordinal;
                    row[SchemaTableColumn.ColumnSize] = field.fieldSize;
                    row[SchemaTableColumn.DataType] = field.dataType;
                    // A column counts as aliased when its result name differs from its base name;
                    // the comparison is ordinal and case-sensitive.
                    row[SchemaTableColumn.IsAliased] = field.baseName != field.fieldName ? "True" : "False";
                    row[SchemaTableColumn.IsKey] = field.isPrimaryKey ? "True" : "False";
                    // Only Blob columns are reported as long. IsKey and IsUnique below both come
                    // from the same primary-key flag.
                    row[SchemaTableColumn.IsLong] = field.obbetecDataType != ObbetecDbType.Blob ? "False" : "True";
                    row[SchemaTableColumn.IsUnique] = field.isPrimaryKey ? "True" : "False";
                    row[SchemaTableColumn.NonVersionedProviderType] = field.obbetecDataType;
                    row[SchemaTableColumn.ProviderType] = field.obbetecDataType;
                    schemaTable.Rows.Add(row);
                }
                schemaTable.EndLoadData();
            }
            return schemaTable;
        }

        /// <summary>
        /// Linear scan over the fields that returns the first match, or -1 when no name matches.
        /// With duplicate column names the lowest ordinal wins.
        /// </summary>
        private int GetOrdinal(string name, [MarshalAs(UnmanagedType.U1)] bool ignoreCase)
        {
            for (int index = 0; index < this.FieldCount; ++index)
            {
                if (string.Compare(this.Fields[index].fieldName, name, ignoreCase) == 0)
                    return index;
            }
            return -1;
        }

        public override int GetOrdinal(string name)
        {
            // Lookups through the public API always ignore case, so "Name" and "NAME" resolve to
            // the same ordinal.
            return this.GetOrdinal(name, true);
        }

        /// <summary>
        /// BaseSchemaName, IsExpression, NumericPrecision and NumericScale are defined here but
        /// never filled by GetSchemaTable, so they hold DBNull in every row.
        /// </summary>
        private DataTable GenerateSchemaTableStructure()
        {
            DataTable dataTable = new DataTable("SchemaTable");
            dataTable.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.ColumnSize, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            dataTable.Columns.Add(SchemaTableColumn.IsAliased, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.IsExpression, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.IsKey, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.IsLong, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.IsUnique, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.NonVersionedProviderType, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.NumericScale, typeof(string));
            dataTable.Columns.Add(SchemaTableColumn.ProviderType, typeof(string));
            return dataTable;
        }

        private string GetBaseTableName(long tableId)
        {
            // The id is a long, so the formatted SQL text contains only digits. The scalar result
            // is cast to string, which throws if the query returns a non-string value.
            return (string) new ObbetecCommand(string.Format("SELECT name FROM system.systables WHERE id = {0}", tableId), this.connection).ExecuteScalar();
        }

        /// <summary>
        /// Valid ordinals run from 0 to FieldCount minus 1; before ReadFields, FieldCount is 0 and
        /// every ordinal throws.
        /// </summary>
        private void CheckIndex(int ordinal)
        {
            if (ordinal < 0 || ordinal >= this.FieldCount)
                throw new IndexOutOfRangeException("Column's ordinal position is out of range.");
        }

        public ObbetecDbField[] Fields
        {
            get
            {
                return this.fields;
            }
        }

        public override int FieldCount
        {
            get
            {
                return this.fieldCount;
            }
        }

        public override int VisibleFieldCount
        {
            get
            {
                return this.visibleFieldCount;
            }
        }

        public override object this[string name]
        {
            get
            {
                // An unknown name makes GetOrdinal return -1, which CheckIndex rejects with
                // IndexOutOfRangeException instead of returning null.
                return this[this.GetOrdinal(name)];
            }
        }

        public override object this[int ordinal]
        {
            get
            {
                this.CheckIndex(ordinal);
                // Returns the value decoded by the most recent Read; a NULL column yields null
                // here, not DBNull.Value.
                return this.Fields[ordinal].value;
            }
        }

        public override int Depth
        {
            get
            {
                // Rows are never nested, so the depth is always 0.
                return 0;
            }
        }

        public override bool HasRows
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.hasRows;
            }
        }

        public virtual bool IsChart
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.recordsetCount == 2;
            }
        }

        public override bool IsClosed
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.isClosed;
            }
        }

        public override int RecordsAffected
        {
            get
            {
                // The stored count is a long; the cast keeps only the low 32 bits for counts
                // beyond int.MaxValue.
                return (int)this.recordsAffected;
            }
        }

        public virtual bool AllowAdd
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.allowAdd;
            }
        }

        public virtual bool AllowEdit
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.allowEdit;
            }
        }

        public virtual bool AllowDelete
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.allowDelete;
            }
        }

        /// <summary>
        /// QueryStartPriority exposes query_priority and QueryEndPriority exposes
        /// throttle_priority; both are copied from the native schema info in ReadFields.
        /// </summary>
        public virtual ushort QueryStartPriority
        {
            get
            {
                return query_priority;
            }
        }

        public virtual ushort QueryEndPriority
        {
            get
            {
                return throttle_priority;
            }
        }

        public virtual uint Quants_0
        {
            get
            {
                return this.quants_0;
            }
        }

        public virtual uint Quants_1
        {
            get
            {
                return this.quants_1;
            }
        }

        public virtual uint Quants_2
        {
            get
            {
                return this.quants_2;
            }
        }

        public virtual uint Quants_3
        {
            get
            {
                return this.quants_3;
            }
        }

        public virtual uint MemPages
        {
            get
            {
                return this.mempages;
            }
        }

        public virtual uint DiskPages
        {
            get
            {
                return this.diskpages;
            }
        }

        public virtual double CpuTime
        {
            get
            {
                return this.cpu_time;
            }
        }

        public override string GetName(int i)
        {
            CheckIndex(i);
            return this.fields[i].fieldName;
        }

        public override string GetDataTypeName(int i)
        {
            CheckIndex(i);
            return this.fields[i].DataTypeName;
        }

        public override System.Type GetFieldType(int i)
        {
            CheckIndex(i);
            return this.fields[i].dataType;
        }

        /// <summary>
        /// Same cached value as the ordinal indexer, with the same null-for-NULL behaviour.
        /// </summary>
        public override object GetValue(int i)
        {
            CheckIndex(i);
            return this.fields[i].value;
        }

        /// <summary>
        /// Copies one value per slot of the array, up to FieldCount, and returns how many it copied.
        /// </summary>
        public override int GetValues(object[] values)
        {
            int index;
            // Stops at the shorter of the array and the field list. With an array of 3 and 5
            // fields it copies ordinals 0 to 2 and returns 3; with 8 slots it fills 5 and leaves
            // the rest untouched.
            for (index = 0; index < values.Length && index < this.FieldCount; ++index)
            {
                this.CheckIndex(index);
                values[index] = this.fields[index].value;
            }
            return index;
        }

        public virtual int GetFieldSize(int i)
        {
            CheckIndex(i);
            return this.fields[i].fieldSize;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool GetBoolean(int i)
        {
            // The Convert-based getters turn a null value into the type's default (false, 0, an
            // empty string, DateTime.MinValue), so callers should check IsDBNull first to tell
            // NULL from a real default.
            CheckIndex(i);
            return Convert.ToBoolean(this.fields[i].value);
        }

        public override byte GetByte(int i)
        {
            CheckIndex(i);
            return Convert.ToByte(this.fields[i].value);
        }

        public override long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferOffset, int length)
        {
            CheckIndex(i);
            // A null buffer asks only for the size; it returns the byte count that ReadField
            // reported for the current row.
            if (buffer == null)
                return this.fields[i].fieldSize;
            // The cast throws InvalidCastException unless the field was decoded as a byte array,
            // which is the System.Array branch of ReadValues.
            byte[] bytes = (byte[])this.fields[i].value;
            long written = 0L;
            int index = 0;
            long copied = 0L;
            if (index < length)
            {
                long source = fieldOffset;
                // The copy stops at whichever comes first: length bytes copied, the end of the
                // destination, or the end of the source. For example, with a 10-byte value,
                // fieldOffset 4, an 8-byte buffer, bufferOffset 5 and length 6, bytes 4, 5 and 6
                // go to slots 5, 6 and 7, then the buffer end stops it and 3 is returned.
                while (true)
                {
                    long target = written + bufferOffset;
                    if (target < buffer.Length && source < bytes.Length)
                    {
                        buffer[(int)target] = bytes[source];
                        ++copied;
                        ++written;
                        ++index;
                        ++source;
                        if (index < length)
                            continue;
                    }
                    break;
                }
            }
            return copied;
        }

        [return: MarshalAs(UnmanagedType.U2)]
        public override char GetChar(int i)
        {
            this.CheckIndex(i);
            return Convert.ToChar(this.fields[i].value);
        }

        public override long GetChars(int i, long fieldOffset, char[] buffer, int bufferOffset, int length)
        {
            this.CheckIndex(i);
            if (buffer == null)
                return this.fields[i].fieldSize;
            // A char array is used as it is; any other value, including a decoded string, is
            // converted to text first. A null value converts to an empty string and copies
            // nothing.
            char[] chars = this.fields[i].value as char[] ?? Convert.ToString(this.fields[i].value).ToCharArray();
            long written = 0L;
            int index = 0;
            long copied = 0L;
            if (index < length)
            {
                long source = fieldOffset;
                while (true)
                {
                    long target = written + bufferOffset;
                    if (target < buffer.Length && source < chars.Length)
                    {
                        buffer[(int)target] = chars[source];
                        ++copied;
                        ++written;
                        ++index;
                        ++source;
                        if (index < length)
                            continue;
                    }
                    break;
                }
            }
            return copied;
        }

        public override System.Guid GetGuid(int i)
        {
            this.CheckIndex(i);
            // Unboxes directly, so it only works on a value decoded by the Guid branch; any other
            // type, or null, throws.
            return (System.Guid)this.fields[i].value;
        }

        public override short GetInt16(int i)
        {
            this.CheckIndex(i);
            return Convert.ToInt16(this.fields[i].value);
        }

        public override int GetInt32(int i)
        {
            this.CheckIndex(i);
            return Convert.ToInt32(this.fields[i].value);
        }

        public override long GetInt64(int i)
        {
            this.CheckIndex(i);
            return Convert.ToInt64(this.fields[i].value);
        }

        public override float GetFloat(int i)
        {
            this.CheckIndex(i);
            // Unboxes rather than converts, so a column decoded as a double or an integer throws
            // InvalidCastException here, unlike GetDouble.
            return (float)this.fields[i].value;
        }

        public override double GetDouble(int i)
        {
            this.CheckIndex(i);
            return Convert.ToDouble(this.fields[i].value);
        }

        public override string GetString(int i)
        {
            this.CheckIndex(i);
            return Convert.ToString(this.fields[i].value);
        }

        public override decimal GetDecimal(int i)
        {
            this.CheckIndex(i);
            return Convert.ToDecimal(this.fields[i].value);
        }

        public override DateTime GetDateTime(int i)
        {
            this.CheckIndex(i);
            return Convert.ToDateTime(this.fields[i].value);
        }

        /// <summary>
        /// Declared with new, so it hides rather than overrides the base method: calls through a
        /// DbDataReader reference reach the base implementation, not this one, which always returns
        /// null.
        /// </summary>
        public new virtual IDataReader GetData(int i)
        {
            return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool IsDBNull(int i)
        {
            this.CheckIndex(i);
            // Reflects the size check in ReadValues: a column is NULL exactly when the native size
            // for the current row was zero.
            return this.fields[i].isNull;
        }

        public override void Close()
        {
            // Makes a second Close do nothing. After the first call, Read returns false, but the
            // cached field values stay readable.
            if (this.isClosed)
                return;
            this.isClosed = true;
            if (this.connection != null)
            {
                this.connection.Release();
                this.connection = null;
            }
            if (this.recordset != null)
            {
                this.recordset.Dispose();
                this.recordset = null;
            }
            this.ReleaseResources();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool NextResult()
        {
            // Only one result set is exposed, so there is never a next one.
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Read()
        {
            // Read after Close returns false instead of throwing.
            if (this.IsClosed)
                return false;
            // The first call reads the row the recordset is already positioned on; only later
            // calls advance it. recordsRead grows only when a row is decoded, so an empty
            // recordset is never advanced.
            if (this.recordsRead > 0L)
                this.recordset.Next();
            if (!this.recordset.IsEOF())
                this.ReadValues();
            // EOF is tested again after decoding, so Read returns true exactly when the current
            // position holds a row.
            return !this.recordset.IsEOF();
        }

        public override System.Collections.IEnumerator GetEnumerator()
        {
            // The enumerator is created once and reused on later calls. The true argument tells
            // DbEnumerator to close this reader when enumeration ends.
            if (this.dbEnumerator == null)
                this.dbEnumerator = new DbEnumerator(this, true);
            return this.dbEnumerator;
        }

        private void ReadValues()
        {
            // Clears the first byte of the shared message area, so a nonzero byte after decoding
            // can only come from the native calls made below.
            Marshal.WriteByte(this.connection.msg, 0);
            _node_exception.SetExceptionHandler(this.connection.msg);
            try {
                int index = 0;
                while (index < this.fieldCount) {
                    FIELD_INFO fx = this.fields[index].fieldInfo;
                    CheckIndex(index);
                    // Clears the previous row's value first, so a column that matches no decoding
                    // branch ends up null instead of keeping stale data.
                    this.fields[index].value = null;
                    int fieldSize = fx.GetFieldSize();
                    // A native size of zero means NULL. Any nonzero size is treated as a value,
                    // even if the decoding below leaves it null.
                    if (fieldSize != 0) {
                        this.fields[index].isNull = false;
                        // Replaces the buffer with one that is exactly large enough before
                        // ReadField writes into it. Without this, a value larger than the current
                        // buffer would be written past its end.
                        if (fieldSize > this.buffsize) {
                            Marshal.FreeHGlobal(this.buffer);
                            this.buffer = Marshal.AllocHGlobal(fieldSize);
                            this.buffsize = fieldSize;
                        }
                        // ReadField can rewrite fieldSize with the number of bytes it actually
                        // produced, and the array and Guid decoders rely on that value.
                        fx.ReadField(this.buffer, ref fieldSize);
                        this.fields[index].fieldSize = fieldSize;
                        Type dataType = this.fields[index].dataType;
                        ObbetecDbType obbetecDataType = this.fields[index].obbetecDataType;
                        // Decoding is chosen by the managed type first and then, for strings, by
                        // the provider type. VarChar and Text are read as null-terminated ANSI,
                        // NVarChar and NText as null-terminated UTF-16, a System.Array type copies
                        // fieldSize raw bytes, and bool is any nonzero first byte. A string column
                        // with any other provider type keeps null.
                        if (dataType == typeof (short))
                            this.fields[index].value = Marshal.ReadInt16(this.buffer);
                        else if (dataType == typeof (int))
                            this.fields[index].value = Marshal.ReadInt32(this.buffer);
                        else if (dataType == typeof (long))
                            this.fields[index].value = Marshal.ReadInt64(this.buffer);
                        else if (dataType == typeof (double))
                            this.fields[index].value = Marshal.PtrToStructure(this.buffer, typeof (double));
                        else if (dataType == typeof (float))
                            this.fields[index].value = Marshal.PtrToStructure(this.buffer, typeof (float));
                        else if (dataType == typeof (DateTime)) {
                            // Dates arrive as OLE Automation doubles. The whole part counts days
                            // and the fraction is the time of day, so 1.5 is one and a half days
                            // after the OA epoch.
                            this.fields[index].value = DateTime.FromOADate((double)Marshal.PtrToStructure(this.buffer, typeof (double)));
                        }
                        else if (dataType == typeof (string) && (obbetecDataType == ObbetecDbType.VarChar || obbetecDataType == ObbetecDbType.Text))
                            this.fields[index].value = Marshal.PtrToStringAnsi(this.buffer);
                        else if (dataType == typeof (string) && (obbetecDataType == ObbetecDbType.NVarChar || obbetecDataType == ObbetecDbType.NText))
                            this.fields[index].value = Marshal.PtrToStringUni(this.buffer);
                        else if (dataType == typeof (System.Array))
                            this.fields[index].value = this.ReadArrayField(this.buffer, this.fields[index].fieldSize);
                        else if (dataType == typeof (System.Guid))
                            this.fields[index].value = this.ReadGuidField(this.buffer, this.fields[index].fieldSize);
                        else if (dataType == typeof (bool))
                            this.fields[index].value = Marshal.ReadByte(this.buffer) != 0;
                        else if (dataType == typeof (Decimal)) {
                            // The decimal is built from an integer mantissa plus the column's
                            // scale. The precision decides how many bytes the mantissa takes in
                            // the buffer.
                            bool negative = false;
                            int precision = this.fields[index].precision;
                            // Above 18 digits the mantissa is 12 bytes: a 64-bit low part followed
                            // by a 32-bit high part at offset 8.
                            if (precision > 18) {
                                ulong low = (ulong)Marshal.ReadInt64(this.buffer);
                                IntPtr highAddress = new IntPtr(this.buffer.ToInt64() + 8L);
                                int high = Marshal.ReadInt32(highAddress);
                                // A negative high word marks a negative value. The code inverts
                                // the high word, negates the low word, and passes the sign
                                // separately, because the Decimal constructor takes a magnitude.
                                if (high < 0) {
                                    negative = true;
                                    high = ~high;
                                    low = (ulong)-(long)low;
                                }
                                this.fields[index].value = new Decimal((int)low, (int)(low >> 32), high, negative, (byte)this.fields[index].scale);
                            } else {
                                // Narrower precisions use the smallest integer that holds them: up
                                // to 2 digits in 16 bits, up to 9 in 32 bits, otherwise 64 bits.
                                long number;
                                if (precision <= 2)
                                    number = Marshal.ReadInt16(this.buffer);
                                else if (precision <= 9)
                                    number = Marshal.ReadInt32(this.buffer);
                                else
                                    number = Marshal.ReadInt64(this.buffer);
                                // For example, precision 5 and scale 2 with a stored -12345:
                                // number becomes 12345 and negative becomes true.
                                if (number < 0L) {
                                    negative = true;
                                    number = -number;
                                }
                                // Continuing that example, the low word gets 12345, the middle
                                // word gets 0 and the scale is 2, which gives -123.45.
                                this.fields[index].value = new Decimal((int)number, (int)(number >> 32), 0, negative, (byte)this.fields[index].scale);
                            }
                        }
                    } else
                        this.fields[index].isNull = true;
                    ++index;
                }
                // Counted only after every column is decoded, so a failure partway through leaves
                // recordsRead unchanged.
                ++this.recordsRead;
            } finally {
                // Runs even if decoding threw. A message written by the native side replaces any
                // exception already in flight with a ServerException that carries the UTF-16
                // message text.
                if (Marshal.ReadByte(this.connection.msg) != 0)
                    throw new ServerException(Marshal.PtrToStringUni(this.connection.msg));
            }
        }

        /// <summary>
        /// Copies exactly size bytes out of the unmanaged buffer into a new managed array, so the
        /// value stays valid after the next row overwrites the buffer.
        /// </summary>
        private byte[] ReadArrayField(IntPtr data, int size)
        {
            byte[] destination = new byte[size];
            Marshal.Copy(data, destination, 0, size);
            return destination;
        }

        /// <summary>
        /// Guid's byte-array constructor needs exactly 16 bytes and throws ArgumentException for
        /// any other size.
        /// </summary>
        private System.Guid ReadGuidField(IntPtr data, int size)
        {
            byte[] numArray = this.ReadArrayField(data, size);
            return new System.Guid(numArray);
        }

        /// <summary>
        /// The flag goes to string.Compare's ignoreCase parameter, so passing true makes the match
        /// case-insensitive. It returns the first match, or -1.
        /// </summary>
        private int LookupFieldByName(string name, [MarshalAs(UnmanagedType.U1)] bool sensitive)
        {
            for (int index = 0; index < this.FieldCount; ++index)
            {
                if (string.Compare(this.fields[index].fieldName, name, sensitive) == 0)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Loads the column count, the per-query statistics and one field object per column from
        /// the recordset. It must run once before Read or any getter.
        /// </summary>
        public void ReadFields()
        {
            int index;
            this.fieldCount = this.recordset.GetFieldCount();
            uint recordsetCount = 0;
            long recordsAffected = 0;
            sbyte allowAdd = 0;
            sbyte allowEdit = 0;
            sbyte allowDelete = 0;
            ushort queryPriority = 0;
            ushort throttlePriority = 0;
            uint quants0 = 0;
            uint quants1 = 0;
            uint quants2 = 0;
            uint quants3 = 0;
            uint memPages = 0;
            uint diskPages = 0;
            double cpuTime = 0;
            // Taken before any row is read, while the recordset still sits on its first position.
            this.hasRows = !this.recordset.IsEOF();
            // The native call fills every statistic through ref arguments; the locals start at
            // zero, so any value it leaves unset reads as zero.
            this.recordset.GetSchemaInfo(ref recordsetCount, ref recordsAffected, ref allowAdd, ref allowEdit, ref allowDelete, ref queryPriority, ref throttlePriority, ref quants0, ref quants1, ref quants2, ref quants3, ref memPages, ref diskPages, ref cpuTime);
            // The native count is unsigned and is narrowed to int here. IsChart tests it for
            // exactly 2.
            this.recordsetCount = (int)recordsetCount;
            this.recordsAffected = recordsAffected;
            // Native flags come back as signed bytes; any nonzero byte counts as true.
            this.allowAdd = allowAdd != 0;
            this.allowEdit = allowEdit != 0;
            this.allowDelete = allowDelete != 0;
            this.query_priority = queryPriority;
            this.throttle_priority = throttlePriority;
            this.quants_0 = quants0;
            this.quants_1 = quants1;
            this.quants_2 = quants2;
            this.quants_3 = quants3;
            this.mempages = memPages;
            this.diskpages = diskPages;
            this.cpu_time = cpuTime;
            // Each slot is filled below, one per ordinal the recordset reports, so index i here
            // matches ordinal i in every getter.
            this.fields = new ObbetecDbField[this.fieldCount];
            for (index = 0; index < this.fieldCount; ++index)
            {
                FIELD_INFO fx = this.recordset.GetFieldInfo(index);
                byte visibilityMask = fx.GetVisibilityMask();
                // Only bit 2 of the mask decides visibility. For masks 0, 2 and 3 only the first
                // column counts, giving a visibleFieldCount of 1; all three columns still get a
                // field.
                if ((visibilityMask & 2) == 0)
                    ++this.visibleFieldCount;
                this.fields[index] = new ObbetecDbField(fx, visibilityMask);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches release the same native and connection resources. The finally blocks
            // make sure the base disposal runs even if a release throws.
            if (disposing)
            {
                try
                {
                    this.DisposeManaged();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    this.ReleaseResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
