/*
 * Turns boxed .NET values into pinned GCHandles that hold one fixed native-width value per
 * parameter kind. It also builds type names with an optional precision and scale. Each
 * ObjectToNative method matches the exact runtime type with no implicit widening, then narrows or
 * reinterprets the value and pins it so its address stays fixed. The caller owns each returned
 * handle and must Free it. Unmatched types throw ArgumentException, and a null value throws at
 * GetType before any check.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    public class TypeConverter
    {
        private TypeConverter()
        {
        }

        /// <summary>
        /// Precision and scale are appended only when either is nonzero, so prec 10 and scale 2
        /// give the enum name followed by "(10,2)". An undefined enum value makes GetName return
        /// null.
        /// </summary>
        public static string GetObbetecDBType(ObbetecDbType type, int prec, int scale)
        {
            if (prec == 0 && scale == 0)
                return Enum.GetName(typeof(ObbetecDbType), type);
            else return string.Format("{0}({1},{2})", Enum.GetName(typeof(ObbetecDbType), type), prec, scale);
        }

        public static GCHandle ObjectToNativeShort(object value, string parName)
        {
            if (value.GetType() == typeof(Int16))
                return GCHandle.Alloc((short)value, GCHandleType.Pinned);
            // UInt16 is reinterpreted without a range check, so in an unchecked context 40000
            // becomes -25536.
            if (value.GetType() == typeof(UInt16))
                return GCHandle.Alloc((short)(ushort)value, GCHandleType.Pinned);
            // A byte widens to short without loss.
            if (value.GetType() == typeof(byte))
                return GCHandle.Alloc((short)(byte)value, GCHandleType.Pinned);
            throw new ArgumentException(string.Format("Invalid parameter:{0} type. Expected System::Int64, got {1}", parName, value.GetType().FullName));
        }

        public static GCHandle ObjectToNativeInt(object value, string parName)
        {
            if (value.GetType() == typeof(Int32))
                return GCHandle.Alloc((Int32)value, GCHandleType.Pinned);
            // UInt32 above Int32.MaxValue wraps to a negative value, so 3000000000 becomes
            // -1294967296.
            if (value.GetType() == typeof(UInt32))
                return GCHandle.Alloc((Int32)(UInt32)value, GCHandleType.Pinned);
            throw new ArgumentException(string.Format("Invalid parameter: {0} type. Expected System::Int32, got {1}", parName, value.GetType().FullName));
        }
        public static GCHandle ObjectToNativeBigInt(object value)
        {
            if (value.GetType() == typeof(Int64))
                return GCHandle.Alloc((Int64)value, GCHandleType.Pinned);
            // The same unchecked wrap applies here, so UInt64.MaxValue becomes -1.
            if (value.GetType() == typeof(UInt64))
                return GCHandle.Alloc((Int64)(UInt64)value, GCHandleType.Pinned);
            throw new ArgumentException(string.Format("Invalid type. Expected System::Int64, got {0}", value.GetType().FullName));
        }
        public static GCHandle ObjectToNativeDouble(object value)
        {
            // A DateTime is sent as an OLE Automation date, a double counting days from that epoch
            // with the time of day as the fraction, so noon adds 0.5.
            if (value.GetType() == typeof(Double) || value.GetType() == typeof(DateTime))
                return GCHandle.Alloc((value.GetType() == typeof(Double)) ? (Double)value : ((DateTime)value).ToOADate(), GCHandleType.Pinned);
            else
                throw new ArgumentException(string.Format("Invalid type. Expected System::Double|System::DateTime, got {0}", value.GetType().FullName));
        }
        public static GCHandle ObjectToNativeFloat(object value)
        {
            if (value.GetType() == typeof(System.Single))
                return GCHandle.Alloc((System.Single)value, GCHandleType.Pinned);
            else
                throw new ArgumentException(string.Format("Invalid type. Expected System::Single, got {0}", value.GetType().FullName));
        }
        public static GCHandle ObjectToNativeBoolean(object value)
        {
            // A bool becomes one signed byte, 1 for true and 0 for false.
            if (value.GetType() == typeof(bool))
                return GCHandle.Alloc((sbyte)((value.Equals(true)) ? 1 : 0), GCHandleType.Pinned);
            else
                throw new ArgumentException(string.Format("Invalid type. Expected System::Boolean, got {0}", value.GetType().FullName));
        }

        /// <summary>
        /// size receives the array length so the caller can pass the byte count with the buffer.
        /// The array itself is pinned in place, not copied.
        /// </summary>
        public static GCHandle ObjectToNativeArray(object value, ref int size)
        {
            if (value.GetType() != typeof(byte[]))
                throw new ArgumentException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Convertion error. Expected System::Byte[], got {0}", new object[] { value.GetType().FullName }));
            byte[] b = (byte[])value;
            size = b.GetLength(0);
            return GCHandle.Alloc(b, GCHandleType.Pinned);
        }
    }
}
