/*
 * Holds one command parameter: its name, value, size, direction, source column and version, plus
 * an ObbetecDbType that decides how the value is typed. The type can be given to a constructor,
 * derived from the value's exact runtime type at construction or on a Value assignment while it is
 * still Null, or overwritten by setting DbType. Every constructor first calls InternalConstruction
 * to reset all fields, then applies its own arguments. Direction is mirrored into a second field
 * behind _Direction, which TABLE_SCHEMA adjusts on its own when it builds INSERT text, so code
 * that sets Direction must set _Direction afterwards if it needs a different value there.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Runtime.InteropServices;



/******************************************************************************
* ObbetecParameter Source File    
*******************************************************************************/
namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Parameter that carries a Obbetec-specific type next to the ADO.NET DbType. When the type is
    /// left as Null, it is inferred from the first non-null value assigned.
    /// </summary>
    public class ObbetecParameter : DbParameter
    {
        #region Variables
        // string name of the field for the parameter
        private string _name;
        //paramter Type
        private ObbetecDbType _obbetecType;
        //dbtype for general use
        private DbType _dbType;
        //field value
        private object _value;
        //size of the field
        private int _size;
        /// <summary>
        /// Name of the source column the value maps to; starts as an empty string.
        /// </summary>
        private string _srcColumn;
        //direction of the parameter
        private ParameterDirection _direction;
        /// <summary>
        /// Second copy of the direction, behind _Direction. The Direction setter overwrites it, but
        /// _Direction can also be set on its own, so the two may differ.
        /// </summary>
        private ParameterDirection _or_direction;
        //is nullable
        private bool _isNullable;
        //field precision
        private byte _precision;
        //field Scale
        private byte _scale;
        //version of the parameter
        private DataRowVersion _srcVersion;
        #endregion



        #region Constructors
        /// <summary>
        /// InternalConstruction runs first so every field starts from its default before the
        /// arguments are applied. Direction is set through its property so _Direction gets the same
        /// value.
        /// </summary>
        public ObbetecParameter(string name, ObbetecDbType obbetecType, int size, ParameterDirection direction,
                                  [MarshalAs(UnmanagedType.U1)]   bool isNullable, byte precision, byte scale,
                                  string srcColumn, DataRowVersion srcVersion, object value)
        {
            InternalConstruction(name, obbetecType);
            _size = size;
            Direction = direction;
            this._isNullable = isNullable;
            _precision = precision;
            _scale = scale;
            _srcColumn = srcColumn;
            _srcVersion = srcVersion;
            // Assigned through the property: if obbetecType is Null, the setter infers the type
            // from this value.
            this.Value = value;
        }


        /// <summary>
        /// Value stays null and the direction stays Input, as InternalConstruction left them.
        /// </summary>
        public ObbetecParameter(string name, ObbetecDbType obbetecType, int size, string srcColumn)
        {
            InternalConstruction(name, obbetecType);
            _size = size;
            _srcColumn = srcColumn;
        }

        public ObbetecParameter(string name, ObbetecDbType obbetecType, int size)
        {
            InternalConstruction(name, obbetecType);
            _size = size;
        }

        /// <summary>
        /// Picks the type from the value's exact runtime type, so an enum value, a null value or
        /// any type not listed leaves it Null. Unsigned integers map to the signed type of the same
        /// width, and unlike the Value setter this list also maps byte to SmallInt. Example: new
        /// ObbetecParameter("tableId", 42UL) gets BigInt.
        /// </summary>
        public ObbetecParameter(string name, object value)
        {
            ObbetecDbType obbetecType = ObbetecDbType.Null;

            if (value != null)
            {

                if (value.GetType() == typeof(Int16))
                    obbetecType = ObbetecDbType.SmallInt;
                else if (value.GetType() == typeof(UInt16))
                    obbetecType = ObbetecDbType.SmallInt;
                else if (value.GetType() == typeof(Int32))
                    obbetecType = ObbetecDbType.Int;
                else if (value.GetType() == typeof(UInt32))
                    obbetecType = ObbetecDbType.Int;
                else if (value.GetType() == typeof(Int64))
                    obbetecType = ObbetecDbType.BigInt;
                else if (value.GetType() == typeof(UInt64))
                    obbetecType = ObbetecDbType.BigInt;
                else if (value.GetType() == typeof(Single))
                    obbetecType = ObbetecDbType.Float;
                else if (value.GetType() == typeof(Double))
                    obbetecType = ObbetecDbType.Double;
                else if (value.GetType() == typeof(DateTime))
                    obbetecType = ObbetecDbType.DateTime;
                else if (value.GetType() == typeof(String))
                    obbetecType = ObbetecDbType.NVarChar;
                else if (value.GetType() == typeof(byte[]))
                    obbetecType = ObbetecDbType.Blob;
                else if (value.GetType() == typeof(Guid))
                    obbetecType = ObbetecDbType.Guid;
                else if (value.GetType() == typeof(decimal))
                    obbetecType = ObbetecDbType.Decimal;
                else if (value.GetType() == typeof(bool))
                    obbetecType = ObbetecDbType.Bit;
                else if (value.GetType() == typeof(byte))
                    obbetecType = ObbetecDbType.SmallInt;

            }

            // InternalConstruction clears _value, so the value is assigned after it. Every type
            // the setter's list covers is already typed by then, so the setter infers nothing
            // further here.
            InternalConstruction(name, obbetecType);

            this.Value = value;

        }

        public ObbetecParameter(string name, ObbetecDbType obbetecType)
        {
            InternalConstruction(name, obbetecType);
        }

        /// <summary>
        /// Empty name and Null type, so the first non-null value of a listed type fixes the type.
        /// </summary>
        public ObbetecParameter()
        {
            InternalConstruction(string.Empty, ObbetecDbType.Null);
        }
        #endregion


        #region Properties

        /// <summary>
        /// Setting this leaves DbType as it was. Any non-Null type set here or by a constructor
        /// stops the Value setter from inferring one.
        /// </summary>
        public ObbetecDbType ObbetecType
        {
            get { return _obbetecType; }
            set { _obbetecType = value; }
        }

        /// <summary>
        /// Setting DbType also overwrites ObbetecType. Any DbType not listed throws
        /// ServerException, and by then _dbType already holds the new value.
        /// </summary>
        public override DbType DbType
        {
            get { return this._dbType; }
            set
            {
                this._dbType = value;
                // AnsiString gives VarChar and String gives NVarChar. Byte and the 16-bit integers
                // fold onto SmallInt, and the 32-bit and 64-bit integers, signed or not, fold onto
                // Int and BigInt. DbType.Object, the value InternalConstruction stores, is among
                // those that throw.
                switch (value)
                {
                    case DbType.AnsiString:
                        this.ObbetecType = ObbetecDbType.VarChar;
                        break;
                    case DbType.Binary:
                        this.ObbetecType = ObbetecDbType.Blob;
                        break;
                    case DbType.Boolean:
                        this.ObbetecType = ObbetecDbType.Bit;
                        break;
                    case DbType.DateTime:
                        this.ObbetecType = ObbetecDbType.DateTime;
                        break;
                    case DbType.Decimal:
                        this.ObbetecType = ObbetecDbType.Decimal;
                        break;
                    case DbType.Double:
                        this.ObbetecType = ObbetecDbType.Double;
                        break;
                    case DbType.Guid:
                        this.ObbetecType = ObbetecDbType.Guid;
                        break;
                    case DbType.Byte:
                    case DbType.UInt16:
                    case DbType.Int16:
                        this.ObbetecType = ObbetecDbType.SmallInt;
                        break;
                    case DbType.UInt32:
                    case DbType.Int32:
                        this.ObbetecType = ObbetecDbType.Int;
                        break;
                    case DbType.Int64:
                    case DbType.UInt64:
                        this.ObbetecType = ObbetecDbType.BigInt;
                        break;
                    case DbType.String:
                        this.ObbetecType = ObbetecDbType.NVarChar;
                        break;
                    default:
                        throw new ServerException("Sorry, unsupported parameter type");
                }
            }
        }

        public override ParameterDirection Direction
        {
            get { return this._direction; }
            // Writing Direction always rewrites _Direction too, so any separate _Direction value
            // must be set after Direction.
            set
            {
                this._direction = value;
                this._Direction = value;
            }
        }

        public override bool IsNullable
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return this._isNullable; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { this._isNullable = value; }
        }

        public override string ParameterName
        {
            get { return this._name; }
            // Strips one leading '@' or '?', so "@id" and "?id" are both stored as "id", while
            // "@@id" keeps "@id". A null name throws on the Length check.
            set
            {
                if (value.Length > 0 && (value[0] == '@' || value[0] == '?'))
                    this._name = value.Substring(1);
                else
                    this._name = value;
            }
        }

        public override string SourceColumn
        {
            get { return this._srcColumn; }
            set { this._srcColumn = value; }
        }

        public override DataRowVersion SourceVersion
        {
            get { return this._srcVersion; }
            set { this._srcVersion = value; }
        }

        public override object Value
        {
            get { return this._value; }
            set
            {
                this._value = value;

                /* When a value is provided, we must assume that they want
				 * their input promoted into an actual parameter data type,
				 * without an explicit overriding DbType specified. */

                if (this._obbetecType == ObbetecDbType.Null)
                {
                    if (value != null)
                    {
                        if (value.GetType() == typeof(Int16))
                            this._obbetecType = ObbetecDbType.SmallInt;
                        else if (value.GetType() == typeof(UInt16))
                            this._obbetecType = ObbetecDbType.SmallInt;
                        else if (value.GetType() == typeof(Int32))
                            this._obbetecType = ObbetecDbType.Int;
                        else if (value.GetType() == typeof(UInt32))
                            this._obbetecType = ObbetecDbType.Int;
                        else if (value.GetType() == typeof(Int64))
                            this._obbetecType = ObbetecDbType.BigInt;
                        else if (value.GetType() == typeof(UInt64))
                            this._obbetecType = ObbetecDbType.BigInt;
                        else if (value.GetType() == typeof(Single))
                            this._obbetecType = ObbetecDbType.Float;
                        else if (value.GetType() == typeof(Double))
                            this._obbetecType = ObbetecDbType.Double;
                        else if (value.GetType() == typeof(DateTime))
                            this._obbetecType = ObbetecDbType.DateTime;
                        else if (value.GetType() == typeof(String))
                            this._obbetecType = ObbetecDbType.NVarChar;
                        else if (value.GetType() == typeof(byte[]))
                            this._obbetecType = ObbetecDbType.Blob;
                        else if (value.GetType() == typeof(Guid))
                            this._obbetecType = ObbetecDbType.Guid;
                        else if (value.GetType() == typeof(decimal))
                            this._obbetecType = ObbetecDbType.Decimal;
                        else if (value.GetType() == typeof(bool))
                            this._obbetecType = ObbetecDbType.Bit;
                    }
                }
            }
        }

        /// <summary>
        /// Separate direction slot that TABLE_SCHEMA uses to hold the direction it applies while
        /// building INSERT text, without changing Direction.
        /// </summary>
        public virtual ParameterDirection _Direction
        {
            get { return this._or_direction; }
            set { this._or_direction = value; }
        }

        public override int Size
        {
            get { return this._size; }
            set { this._size = value; }
        }

        /// <summary>
        /// Shares _isNullable with IsNullable, so setting either one changes both.
        /// </summary>
        public override bool SourceColumnNullMapping
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return _isNullable; }
            [param: MarshalAs(UnmanagedType.U1)]
            set { _isNullable = value; }
        }
        #endregion


        #region Methods
        public override void ResetDbType()
        {

        }


        /// <summary>
        /// Puts every field back to its default. DbType stays Object whatever obbetecType is
        /// passed in.
        /// </summary>
        private void InternalConstruction(string name, ObbetecDbType obbetecType)
        {
            // Set through the property so a leading '@' or '?' is stripped.
            ParameterName = name;
            _obbetecType = obbetecType;
            _dbType = System.Data.DbType.Object;
            _value = null;
            _size = 0;
            _srcColumn = string.Empty;
            // Set through the property so _Direction is also reset to Input.
            Direction = System.Data.ParameterDirection.Input;
            _isNullable = false;
            _precision = 0;
            _scale = 0;
            _srcVersion = System.Data.DataRowVersion.Current;
        }
        #endregion

    }
}
