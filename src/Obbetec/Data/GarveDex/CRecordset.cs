/*
 * Holds one native recordset object that CCommand.Open fills and that callers then read. Its
 * native object and 1024-byte message buffer are created and freed as in CBulkExportFile and
 * CEmbeddedDB. GetFieldCount and GetFieldInfo describe the columns. IsEOF and Next step through
 * the rows. GetSchemaInfo returns, through ref arguments, statistics about the batch that produced
 * the recordset. Only Next runs under the _node_exception handler; the other readers call the
 * native library directly. IntPtr.Size chooses the x86 or x64 binding of each entry point.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// Same ownership pattern as CCommand: one native scdriver CRecordset object in unmanaged
	/// memory plus a 1024-byte message buffer, both freed by Dispose. CCommand.Open fills it with
	/// the result of a batch.
	/// </summary>
	internal class CRecordset : IDisposable
	{
		/// <summary>
		/// Public so other classes can pass the native recordset pointer to their own native calls.
		/// </summary>
		public IntPtr context;

		/// <summary>
		/// Message buffer used by Next's exception handler.
		/// </summary>
		public IntPtr msg;

		/// <summary>
		/// The constructor runs in place on memory sized by get_class_size.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CRecordset@scdriver@@QAE@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_ctor_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CRecordset@scdriver@@QEAA@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_ctor_x64(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CRecordset@scdriver@@QAE@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_dtor_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CRecordset@scdriver@@QEAA@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_dtor_x64(IntPtr p0);

		/// <summary>
		/// Returns the number of columns as an int.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldCount@CRecordset@scdriver@@QAEHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CRecordset_GetFieldCount_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldCount@CRecordset@scdriver@@QEAAHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CRecordset_GetFieldCount_x64(IntPtr p0);

		/// <summary>
		/// The native bool comes back as one signed byte; IsEOF turns any non-zero value into true.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?IsEOF@CRecordset@scdriver@@QAE_NXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern sbyte CRecordset_IsEOF_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?IsEOF@CRecordset@scdriver@@QEAA_NXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern sbyte CRecordset_IsEOF_x64(IntPtr p0);

		/// <summary>
		/// Moves the native cursor to the next row.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Next@CRecordset@scdriver@@QAEXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_Next_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Next@CRecordset@scdriver@@QEAAXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_Next_x64(IntPtr p0);

		/// <summary>
		/// Fourteen values by reference: recordset count, records affected, the add, edit and
		/// delete flags as one byte each, the start and end priorities, four quants, memory pages,
		/// disk pages and cpu time.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetSchemaInfo@CRecordset@scdriver@@QAEXAAIAA_JAAD22AAG3000000AAN@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_GetSchemaInfo_x86(IntPtr p0, ref uint p1, ref long p2, ref sbyte p3, ref sbyte p4, ref sbyte p5, ref ushort p6, ref ushort p7, ref uint p8, ref uint p9, ref uint p10, ref uint p11, ref uint p12, ref uint p13, ref double p14);

		/// <summary>
		/// Same fourteen ref arguments, in the same order, for the 64-bit library.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetSchemaInfo@CRecordset@scdriver@@QEAAXAEAIAEA_JAEAD22AEAG3000000AEAN@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CRecordset_GetSchemaInfo_x64(IntPtr p0, ref uint p1, ref long p2, ref sbyte p3, ref sbyte p4, ref sbyte p5, ref ushort p6, ref ushort p7, ref uint p8, ref uint p9, ref uint p10, ref uint p11, ref uint p12, ref uint p13, ref double p14);

		/// <summary>
		/// Returns a pointer to a FIELD_INFO that the native recordset owns; it stays valid until
		/// the recordset is released.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldInfo@CRecordset@scdriver@@QAEPAVFIELD_INFO@2@H@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern IntPtr CRecordset_GetFieldInfo_x86(IntPtr p0, int p1);

		/// <summary>
		/// The int is a zero-based column index passed straight to native code.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetFieldInfo@CRecordset@scdriver@@QEAAPEAVFIELD_INFO@2@H@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern IntPtr CRecordset_GetFieldInfo_x64(IntPtr p0, int p1);

		/// <summary>
		/// Static size query used to size the allocation in the constructor.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CRecordset@scdriver@@SGHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CRecordset_GetSize_x86();

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CRecordset@scdriver@@SAHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CRecordset_GetSize_x64();

		public CRecordset()
		{
			// Constructed only for its effect before any native call; the instance is discarded.
			new ScdriverDLLDependency();
			// A 4-byte IntPtr means a 32-bit process and the x86 library; otherwise x64.
			if (IntPtr.Size != 4)
			{
				this.context = Marshal.AllocHGlobal(CRecordset.CRecordset_GetSize_x64());
				CRecordset.CRecordset_ctor_x64(this.context);
			}
			else
			{
				this.context = Marshal.AllocHGlobal(CRecordset.CRecordset_GetSize_x86());
				CRecordset.CRecordset_ctor_x86(this.context);
			}
			// Allocated after the native object has been constructed.
			this.msg = Marshal.AllocHGlobal(1024);
		}

		private void ReleaseNative()
		{
			// Both checks zero their pointer, so a second release does nothing.
			if (this.context != IntPtr.Zero)
			{
				if (IntPtr.Size != 4)
				{
					CRecordset.CRecordset_dtor_x64(this.context);
				}
				else
				{
					CRecordset.CRecordset_dtor_x86(this.context);
				}
				// Freed only after the destructor, which runs on this memory.
				Marshal.FreeHGlobal(this.context);
				this.context = IntPtr.Zero;
			}
			if (this.msg != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(this.msg);
				this.msg = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Calls the native library with no exception handler.
		/// </summary>
		public int GetFieldCount()
		{
			if (IntPtr.Size != 4)
			{
				return CRecordset.CRecordset_GetFieldCount_x64(this.context);
			}
			return CRecordset.CRecordset_GetFieldCount_x86(this.context);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsEOF()
		{
			// Example: a returned byte of 1 or 0xFF gives true, and 0 gives false.
			return (IntPtr.Size != 4 ? CRecordset.CRecordset_IsEOF_x64(this.context) : CRecordset.CRecordset_IsEOF_x86(this.context)) != 0;
		}

		/// <summary>
		/// Unlike the other readers, Next runs between SetExceptionHandler and end_handler.
		/// </summary>
		public void Next()
		{
			using (_node_exception __node_exception = new _node_exception(this.msg))
			{
				// The handler is set on msg before the native call; end_handler is skipped if the
				// call throws.
				_node_exception.SetExceptionHandler(__node_exception.msg);
				if (IntPtr.Size != 4)
				{
					CRecordset.CRecordset_Next_x64(this.context);
				}
				else
				{
					CRecordset.CRecordset_Next_x86(this.context);
				}
				__node_exception.end_handler();
			}
		}

		/// <summary>
		/// Each ref argument is filled in by the native call; no exception handler is set here.
		/// </summary>
		public void GetSchemaInfo(ref uint recordsetCount, ref long recordsAffected, ref sbyte allowAdd, ref sbyte allowEdit, ref sbyte allowDelete, ref ushort queryPriority, ref ushort throttlePriority, ref uint quants0, ref uint quants1, ref uint quants2, ref uint quants3, ref uint memPages, ref uint diskPages, ref double cpuTime)
		{
			if (IntPtr.Size != 4)
			{
				CRecordset.CRecordset_GetSchemaInfo_x64(this.context, ref recordsetCount, ref recordsAffected, ref allowAdd, ref allowEdit, ref allowDelete, ref queryPriority, ref throttlePriority, ref quants0, ref quants1, ref quants2, ref quants3, ref memPages, ref diskPages, ref cpuTime);
			}
			else
			{
				CRecordset.CRecordset_GetSchemaInfo_x86(this.context, ref recordsetCount, ref recordsAffected, ref allowAdd, ref allowEdit, ref allowDelete, ref queryPriority, ref throttlePriority, ref quants0, ref quants1, ref quants2, ref quants3, ref memPages, ref diskPages, ref cpuTime);
			}
		}

		/// <summary>
		/// index is not range-checked here; GetFieldCount gives the number of columns.
		/// </summary>
		public FIELD_INFO GetFieldInfo(int index)
		{
			IntPtr field = (IntPtr.Size != 4 ? CRecordset.CRecordset_GetFieldInfo_x64(this.context, index) : CRecordset.CRecordset_GetFieldInfo_x86(this.context, index));
			// The FIELD_INFO wraps the native pointer rather than a copy of the data.
			return new FIELD_INFO(field);
		}

		/// <summary>
		/// Both Dispose paths release the native object and buffer.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			this.ReleaseNative();
		}

		/// <summary>
		/// Repeated calls are harmless because ReleaseNative zeroes both pointers.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
