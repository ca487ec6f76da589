/*
 * Describes one result field and holds its current value. The description is built from a
 * FIELD_INFO and a bit mask. The constructor reads the name, ids, precision and scale from the
 * field info and decodes the mask into primary key, partition and visibility flags. The stored
 * Obbetec type and its CLR type are kept in step through SystemTypeFromObbetecDataType, which
 * throws UnsupportedDataType for any type it does not map. UnsupportedDataType returns a message
 * built from the numeric type value.
 */
using System;
using System.Data.SqlTypes;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Message is overridden to return the public field rather than any text passed to the base
    /// constructor.
    /// </summary>
    internal class UnsupportedDataType : Exception
    {
        /// <summary>
        /// Message reads this field on every call, so assigning it after construction changes the
        /// reported text.
        /// </summary>
        public string message;

        public override string Message
        {
            get
            {
                return this.message;
            }
        }

        public UnsupportedDataType(int dbType)
        {
            this.message = string.Format("Unsuported db type {0}", dbType);
        }
    }

    public class ObbetecDbField
    {
        /// <summary>
        /// Starts unset while isNull is true; callers read IsNull rather than testing this value.
        /// </summary>
        internal object value;
        internal FIELD_INFO fieldInfo;
        internal string fieldName;
        internal bool isPrimaryKey;
        internal bool isPartitionField;
        internal int ordinal;
        /// <summary>
        /// The adapter makes a column read-only when this is -1. Test this raw field rather than
        /// TableOrdinal, whose unsigned cast turns -1 into 18446744073709551615.
        /// </summary>
        internal int tableOrdinal;
        internal bool visible;
        internal short precision;
        internal short scale;
        internal string baseName;
        internal Type dataType;
        internal ObbetecDbType obbetecDataType;
        internal bool isNull;
        internal bool isNullable;
        internal bool isDefault;
        internal int fieldSize;

        public FIELD_INFO FieldInfo
        {
            get
            {
                return this.fieldInfo;
            }
        }

        public string FieldName
        {
            get
            {
                return this.fieldName;
            }
        }

        public string BaseName
        {
            get
            {
                return this.baseName;
            }
            set
            {
                this.baseName = value;
            }
        }

        /// <summary>
        /// Gives the CLR full name, for example "System.Int32" for an Int field.
        /// </summary>
        public string DataTypeName
        {
            get
            {
                return this.dataType.FullName;
            }
        }

        public Type FieldType
        {
            get
            {
                return this.dataType;
            }
        }

        public ObbetecDbType FieldObbetecType
        {
            get
            {
                return this.obbetecDataType;
            }
            set
            {
                // Setting the stored type also resets the runtime type, so both stay consistent;
                // an unmapped type throws here, before either changes.
                this.dataType = ObbetecDbField.SystemTypeFromObbetecDataType(value);
                this.obbetecDataType = value;
            }
        }

        public object Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }

        public bool IsNull
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.isNull;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.isNull = value;
            }
        }

        public bool IsNullable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.isNullable;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.isNullable = value;
            }
        }

        public int FieldSize
        {
            get
            {
                return this.fieldSize;
            }
            set
            {
                this.fieldSize = value;
            }
        }

        public bool IsDefault
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.isDefault;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                this.isDefault = value;
            }
        }

        public bool IsPrimaryKey
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.isPrimaryKey;
            }
        }

        public bool IsPartitionField
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.isPartitionField;
            }
        }

        /// <summary>
        /// Narrows the int ordinal to short. In an unchecked context, 40000 becomes -25536.
        /// </summary>
        public short Ordinal
        {
            get
            {
                return (short)this.ordinal;
            }
        }

        /// <summary>
        /// The int is cast to ulong, so a negative table id does not keep its sign here.
        /// </summary>
        public ulong TableOrdinal
        {
            get
            {
                return (ulong)this.tableOrdinal;
            }
        }

        public bool Visible
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this.visible;
            }
        }

        public short Precision
        {
            get
            {
                return this.precision;
            }
        }

        public short Scale
        {
            get
            {
                return this.scale;
            }
        }

        /// <summary>
        /// Bit value 4 of vmask marks a primary key, bit value 8 a partition field, and a clear bit
        /// value 2 means visible. For vmask 6, the field is a primary key, not a partition field,
        /// and hidden, because ~6 is 249 and (249 &gt;&gt; 1) &amp; 1 is 0. Bit value 1 is not
        /// read.
        /// </summary>
        public ObbetecDbField(FIELD_INFO field, byte vmask)
        {
            this.fieldInfo = field;
            // The DATA_TYPE's numeric value is taken as an ObbetecDbType unchanged. A value with
            // no mapping makes this constructor throw UnsupportedDataType.
            DATA_TYPE type = field.GetType();
            this.obbetecDataType = (ObbetecDbType)type;
            this.dataType = ObbetecDbField.SystemTypeFromObbetecDataType((ObbetecDbType)type);
            // A new field starts as null, not default and not nullable, until a caller sets these.
            this.isNull = true;
            this.isDefault = false;
            this.isNullable = false;
            this.fieldName = field.GetName();
            // ReadDbSchema replaces the base name with the table column's when it reads one.
            this.baseName = this.fieldName;
            this.isPrimaryKey = (vmask & 4) >> 2 != 0;
            this.isPartitionField = (vmask & 8) >> 3 != 0;
            this.ordinal = this.fieldInfo.GetId();
            this.tableOrdinal = (int)this.fieldInfo.GetTableId();
            this.visible = ((byte)~vmask >> 1 & 1) != 0;
            this.precision = this.fieldInfo.GetPrecision();
            this.scale = this.fieldInfo.GetScale();
        }

        /// <summary>
        /// Several stored types share one CLR type: the four character and string-enumeration types
        /// map to string, the three money and decimal types map to decimal, and Long and BigInt map
        /// to long. AlwaysNumericEnumeration maps to Array. Any other value throws.
        /// </summary>
        public static Type SystemTypeFromObbetecDataType(ObbetecDbType _obbetecDataType)
        {
            switch (_obbetecDataType)
            {
                case ObbetecDbType.Null:
                    return typeof(DBNull);
                case ObbetecDbType.SmallInt:
                    return typeof(short);
                case ObbetecDbType.Int:
                    return typeof(int);
                case ObbetecDbType.Float:
                    return typeof(float);
                case ObbetecDbType.Double:
                    return typeof(double);
                case ObbetecDbType.DateTime:
                    return typeof(DateTime);
                case ObbetecDbType.VarChar:
                    return typeof(string);
                case ObbetecDbType.NVarChar:
                    return typeof(string);
                case ObbetecDbType.Guid:
                    return typeof(Guid);
                case ObbetecDbType.SmallMoney:
                    return typeof(decimal);
                case ObbetecDbType.Money:
                    return typeof(decimal);
                case ObbetecDbType.Bit:
                    return typeof(bool);
                case ObbetecDbType.Long:
                    return typeof(long);
                case ObbetecDbType.BigInt:
                    return typeof(long);
                case ObbetecDbType.Decimal:
                    return typeof(decimal);
                case ObbetecDbType.Enumeration:
                    return typeof(string);
                case ObbetecDbType.AlwaysNumericEnumeration:
                    return typeof(Array);
                case ObbetecDbType.AlwaysStringEnumeration:
                    return typeof(string);
                default:
                    throw new UnsupportedDataType((int)_obbetecDataType);
            }
        }
    }
}
