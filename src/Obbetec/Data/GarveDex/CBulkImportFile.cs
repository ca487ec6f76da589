/*
 * Wraps one native CBulkImportFile object held in unmanaged memory and exposes a single import
 * call. The constructor asks the native library for the object's size, allocates that many bytes
 * and runs the native constructor in place. Import marshals its three strings, installs the
 * handler over the shared 1024-byte msg buffer, and forwards to the x64 or x86 export chosen by
 * IntPtr.Size. Dispose runs the native destructor and frees both blocks. Import therefore needs a
 * live context and belongs between construction and Dispose.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	internal class CBulkImportFile : IDisposable
	{
		/// <summary>
		/// Address of the unmanaged block holding the native object. It is passed as the first
		/// (this) argument of every ThisCall import and set back to IntPtr.Zero once freed.
		/// </summary>
		private IntPtr context;

		/// <summary>
		/// A 1024-byte unmanaged buffer allocated in the constructor and handed to each new
		/// _node_exception. It lives as long as this object and is freed in ReleaseNative.
		/// </summary>
		private IntPtr msg;

		/// <summary>
		/// The x86 and x64 imports come in pairs that differ only in library and export name.
		/// Callers choose one at run time by IntPtr.Size, so only the library matching the process
		/// bitness is called.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CBulkImportFile@scdriver@@QAE@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CBulkImportFile_ctor_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CBulkImportFile@scdriver@@QEAA@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CBulkImportFile_ctor_x64(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CBulkImportFile@scdriver@@QAE@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CBulkImportFile_dtor_x86(IntPtr p0);

		[MethodImpl(MethodImplOptions.ForwardRef)]
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CBulkImportFile@scdriver@@QEAA@XZ")]
		private static extern void CBulkImportFile_dtor_x64(IntPtr p0);

		/// <summary>
		/// StdCall with no arguments. The returned byte count sizes the AllocHGlobal block that the
		/// native constructor then runs on.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CBulkImportFile@scdriver@@SGHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CBulkImportFile_GetSize_x86();

		[MethodImpl(MethodImplOptions.ForwardRef)]
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CBulkImportFile@scdriver@@SAHXZ")]
		private static extern int CBulkImportFile_GetSize_x64();

		[MethodImpl(MethodImplOptions.ForwardRef)]
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Import@CBulkImportFile@scdriver@@QAEXPAVCConnection@2@PB_W11P6GXABH2@Z@Z")]
		private static extern void CBulkImportFile_Import_x86(IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, BULK_TRANSFER_CALLBACK p5);

		[MethodImpl(MethodImplOptions.ForwardRef)]
		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Import@CBulkImportFile@scdriver@@QEAAXPEAVCConnection@2@PEB_W11P6AXAEBH2@Z@Z")]
		private static extern void CBulkImportFile_Import_x64(IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3, IntPtr p4, BULK_TRANSFER_CALLBACK p5);

		public CBulkImportFile()
		{
			// The ScdriverDLLDependency instance is created and dropped without being stored.
			new ScdriverDLLDependency();
			// IntPtr.Size is 8 in a 64-bit process, which selects the x64 exports, and 4 in a
			// 32-bit process, which selects the x86 ones.
			if (IntPtr.Size != 4)
			{
				// The size is queried from the same library whose constructor will write into the
				// block, so the allocation matches that build's object layout.
				this.context = Marshal.AllocHGlobal(CBulkImportFile.CBulkImportFile_GetSize_x64());
				CBulkImportFile.CBulkImportFile_ctor_x64(this.context);
			}
			else
			{
				this.context = Marshal.AllocHGlobal(CBulkImportFile.CBulkImportFile_GetSize_x86());
				CBulkImportFile.CBulkImportFile_ctor_x86(this.context);
			}
			this.msg = Marshal.AllocHGlobal(1024);
		}

		private void OnDispose()
		{
			this.ReleaseNative();
		}

		private void ReleaseNative()
		{
			// Each pointer is checked and zeroed on its own, so a second call finds both at
			// IntPtr.Zero and does nothing.
			if (this.context != IntPtr.Zero)
			{
				if (IntPtr.Size != 4)
				{
					CBulkImportFile.CBulkImportFile_dtor_x64(this.context);
				}
				else
				{
					CBulkImportFile.CBulkImportFile_dtor_x86(this.context);
				}
				// The native destructor has already run on this block, so only the raw memory is
				// left to free.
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
		/// Arguments reach the native call in the order table, file name, format, callback.
		/// </summary>
		public void Import(CConnectionInternal conn, string _table, string _filename, string _format, BULK_TRANSFER_CALLBACK callback)
		{
			// Each UnicodeString stays alive until the native call returns, because its Value
			// pointer is passed directly. The using blocks dispose the strings only after the
			// handler has been disposed, innermost first.
			using (UnicodeString tableString = new UnicodeString(_table))
			{
				using (UnicodeString fileNameString = new UnicodeString(_filename))
				{
					using (UnicodeString formatString = new UnicodeString(_format))
					{
						// If the native call throws, end_handler is skipped, but the using blocks
						// still dispose the handler and all three strings.
						using (_node_exception __node_exception = new _node_exception(this.msg))
						{
							_node_exception.SetExceptionHandler(__node_exception.msg);
							if (IntPtr.Size != 4)
							{
								CBulkImportFile.CBulkImportFile_Import_x64(this.context, conn.context, tableString.Value, fileNameString.Value, formatString.Value, callback);
							}
							else
							{
								CBulkImportFile.CBulkImportFile_Import_x86(this.context, conn.context, tableString.Value, fileNameString.Value, formatString.Value, callback);
							}
							__node_exception.end_handler();
						}
					}
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (!disposing)
			{
				this.ReleaseNative();
			}
			else
			{
				this.ReleaseNative();
			}
		}

		/// <summary>
		/// Releases the native memory now and tells the GC that this object needs no finalization.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
