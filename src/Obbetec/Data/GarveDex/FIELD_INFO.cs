/*
 * Wraps a pointer to a native field-description object and forwards each query to that object in a
 * native library. Every public method checks the process bitness with IntPtr.Size and calls either
 * the x86 or the x64 import of the same member. The only state is the native pointer, which is
 * handed over as the first argument on every call. GetName marshals text through a temporary
 * unmanaged buffer. ReadField passes a caller-supplied data pointer and a size that the native
 * side can write back.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
  public class FIELD_INFO
  {
    /// <summary>
    /// Native object that every call runs against. It is set only by the constructor, and this
    /// class never frees or replaces it, so whoever created it keeps ownership and must keep it
    /// alive while this wrapper is used.
    /// </summary>
    private IntPtr context;
    /// <summary>
    /// Each member has two imports because the x86 and x64 libraries export differently decorated
    /// entry names. ThisCall makes the first IntPtr parameter the native this pointer. P/Invoke
    /// binds an import only on its first call, so the library for the other bitness is never
    /// loaded.
    /// </summary>
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetName@FIELD_INFO@scdriver@@QAEXPA_W@Z", CallingConvention = CallingConvention.ThisCall)]
    private static extern void FIELD_INFO_GetName_x86(IntPtr p0, IntPtr p1);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetName@FIELD_INFO@scdriver@@QEAAXPEA_W@Z", CallingConvention = CallingConvention.ThisCall)]
    private static extern void FIELD_INFO_GetName_x64(IntPtr p0, IntPtr p1);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetId@FIELD_INFO@scdriver@@QBEHXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Int32 FIELD_INFO_GetId_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetId@FIELD_INFO@scdriver@@QEBAHXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Int32 FIELD_INFO_GetId_x64(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetType@FIELD_INFO@scdriver@@QBE?AW4DATA_TYPE@2@XZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern DATA_TYPE FIELD_INFO_GetType_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetType@FIELD_INFO@scdriver@@QEBA?AW4DATA_TYPE@2@XZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern DATA_TYPE FIELD_INFO_GetType_x64(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetPrecision@FIELD_INFO@scdriver@@QBEEXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Byte FIELD_INFO_GetPrecision_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetPrecision@FIELD_INFO@scdriver@@QEBAEXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Byte FIELD_INFO_GetPrecision_x64(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetScale@FIELD_INFO@scdriver@@QBEEXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Byte FIELD_INFO_GetScale_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetScale@FIELD_INFO@scdriver@@QEBAEXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Byte FIELD_INFO_GetScale_x64(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetTableId@FIELD_INFO@scdriver@@QBE_KXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern ulong FIELD_INFO_GetTableId_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetTableId@FIELD_INFO@scdriver@@QEBA_KXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern ulong FIELD_INFO_GetTableId_x64(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetFieldSize@FIELD_INFO@scdriver@@QBEHXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Int32 FIELD_INFO_GetFieldSize_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetFieldSize@FIELD_INFO@scdriver@@QEBAHXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Int32 FIELD_INFO_GetFieldSize_x64(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?IsNull@FIELD_INFO@scdriver@@QAEDXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern SByte FIELD_INFO_IsNull_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?IsNull@FIELD_INFO@scdriver@@QEAADXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern SByte FIELD_INFO_IsNull_x64(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?GetVisibilityMask@FIELD_INFO@scdriver@@QAEEXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Byte FIELD_INFO_GetVisibilityMask_x86(IntPtr p0);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?GetVisibilityMask@FIELD_INFO@scdriver@@QEAAEXZ", CallingConvention = CallingConvention.ThisCall)]
    private static extern Byte FIELD_INFO_GetVisibilityMask_x64(IntPtr p0);
    /// <summary>
    /// p1 is a raw destination buffer and p2 is passed by reference as a 4-byte int, so the native
    /// code both reads and can overwrite the caller's size variable.
    /// </summary>
    [DllImport("Obbetec.Data.GarveDexNative.x86.dll", EntryPoint = "?ReadField@FIELD_INFO@scdriver@@QAE_NPAXPAH@Z", CallingConvention = CallingConvention.ThisCall)]
    private static extern SByte FIELD_INFO_ReadField_x86(IntPtr p0,
                                                         IntPtr p1,
                                                         [MarshalAs(UnmanagedType.I4)]
                                                                ref Int32 p2);
    [DllImport("Obbetec.Data.GarveDexNative.x64.dll", EntryPoint = "?ReadField@FIELD_INFO@scdriver@@QEAA_NPEAXPEAH@Z", CallingConvention = CallingConvention.ThisCall)]
    private static extern SByte FIELD_INFO_ReadField_x64(IntPtr p0,
                                                         IntPtr p1,
                                                         [MarshalAs(UnmanagedType.I4)]
                                                                ref Int32 p2);

    /// <summary>
    /// The pointer is stored unchecked; a zero pointer is accepted here and only reaches native
    /// code when a method is called.
    /// </summary>
    public FIELD_INFO(IntPtr _context)
    {
      context = _context;
    }

    /// <summary>
    /// Builds the name by letting native code write UTF-16 text into a fixed scratch buffer, then
    /// copying it into a managed string.
    /// </summary>
    public String GetName()
    {
      // 128 bytes holds 64 UTF-16 code units, terminator included.
      IntPtr pNativeString = Marshal.AllocHGlobal(128);
      // A 4-byte IntPtr means a 32-bit process, which can only call the x86 library; any other
      // size goes to the x64 library.
      if (IntPtr.Size == 4)
        FIELD_INFO_GetName_x86(context,
                               pNativeString);
      else
        FIELD_INFO_GetName_x64(context,
                               pNativeString);
      // Reads UTF-16 characters up to the first null, so the copy must be made before the buffer
      // is released.
      string returnValue = Marshal.PtrToStringUni(pNativeString);
      // The buffer is freed on the normal path only; if the native call throws, it is not reached.
      Marshal.FreeHGlobal(pNativeString);
      return (returnValue);
    }
    public Int32 GetId()
    {
      Int32 returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_GetId_x86(context);
      else
        returnValue =
          FIELD_INFO_GetId_x64(context);
      return (returnValue);
    }
    /// <summary>
    /// Declared without new, this hides object.GetType, so a call made through a reference typed as
    /// object runs object.GetType instead of this method.
    /// </summary>
    public DATA_TYPE GetType()
    {
      DATA_TYPE returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_GetType_x86(context);
      else
        returnValue =
          FIELD_INFO_GetType_x64(context);
      return (returnValue);
    }
    public Byte GetPrecision()
    {
      Byte returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_GetPrecision_x86(context);
      else
        returnValue =
          FIELD_INFO_GetPrecision_x64(context);
      return (returnValue);
    }
    public Byte GetScale()
    {
      Byte returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_GetScale_x86(context);
      else
        returnValue =
          FIELD_INFO_GetScale_x64(context);
      return (returnValue);
    }
    /// <summary>
    /// The 64-bit table id comes back as ulong under both bitnesses, so the public value has the
    /// same width either way.
    /// </summary>
    public ulong GetTableId()
    {
      ulong returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_GetTableId_x86(context);
      else
        returnValue =
          FIELD_INFO_GetTableId_x64(context);
      return (returnValue);
    }
    public Int32 GetFieldSize()
    {
      Int32 returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_GetFieldSize_x86(context);
      else
        returnValue =
          FIELD_INFO_GetFieldSize_x64(context);
      return (returnValue);
    }
    /// <summary>
    /// The native result arrives as a signed byte rather than a bool, and it is returned unchanged,
    /// so callers must test it against zero themselves.
    /// </summary>
    public SByte IsNull()
    {
      SByte returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_IsNull_x86(context);
      else
        returnValue =
          FIELD_INFO_IsNull_x64(context);
      return (returnValue);
    }
    /// <summary>
    /// The mask byte is passed through as is; this class gives its bits no meaning.
    /// </summary>
    public Byte GetVisibilityMask()
    {
      Byte returnValue;
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_GetVisibilityMask_x86(context);
      else
        returnValue =
          FIELD_INFO_GetVisibilityMask_x64(context);
      return (returnValue);
    }
    /// <summary>
    /// pData must point to memory that the caller allocated and keeps valid during the call. size
    /// is forwarded by reference, so after the call it holds whatever the native code wrote back.
    /// </summary>
    public SByte ReadField(IntPtr pData, ref Int32 size)
    {
      SByte returnValue;
      // Both branches pass the same size reference, so its write-back reaches the caller under
      // either bitness.
      if (IntPtr.Size == 4)
        returnValue =
          FIELD_INFO_ReadField_x86(context,
                                   pData,
                                   ref size);
      else
        returnValue =
          FIELD_INFO_ReadField_x64(context,
                                   pData,
                                   ref size);
      return (returnValue);
    }
  };
}
