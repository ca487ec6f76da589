/*
 * Owns one native embedded-database object and drives it through its lifecycle: construct, Create
 * or open, Connect connections, then Close or Shutdown, and finally Dispose. The constructor first
 * makes sure the client and embedded native libraries are loaded. It then sizes and constructs the
 * native object in unmanaged memory, handing it the path in ObbetecDBDLLDependency.DllPath. Each
 * operation that can fail runs between SetExceptionHandler and end_handler on the shared 1024-byte
 * msg buffer. Path strings are converted to Unicode only for the length of one native call.
 * IntPtr.Size selects the x86 or x64 binding of every entry point.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// Same ownership pattern as CCommand: one native scdriver CEmbeddedDB object in unmanaged
	/// memory plus a 1024-byte message buffer, both freed by Dispose. The native object is given
	/// the path of the embedded engine that ObbetecDBDLLDependency unpacked.
	/// </summary>
	internal class CEmbeddedDB : IDisposable
	{
		/// <summary>
		/// Unmanaged memory holding the native object; IntPtr.Zero after ReleaseNative.
		/// </summary>
		private IntPtr context;

		/// <summary>
		/// Message buffer shared by every wrapped call below; it is also released by ReleaseNative.
		/// </summary>
		private IntPtr msg;

		/// <summary>
		/// The constructor takes the object's memory as this and p1 as a wide-string path.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CEmbeddedDB@scdriver@@QAE@PB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_ctor_x86(IntPtr p0, IntPtr p1);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CEmbeddedDB@scdriver@@QEAA@PEB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_ctor_x64(IntPtr p0, IntPtr p1);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CEmbeddedDB@scdriver@@QAE@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_dtor_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CEmbeddedDB@scdriver@@QEAA@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_dtor_x64(IntPtr p0);

		/// <summary>
		/// Static size query, StdCall like the other get_class_size imports.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CEmbeddedDB@scdriver@@SGHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CEmbeddedDB_GetSize_x86();

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CEmbeddedDB@scdriver@@SAHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CEmbeddedDB_GetSize_x64();

		/// <summary>
		/// Create takes one wide-string path after the this pointer.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Create@CEmbeddedDB@scdriver@@QAEXPB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Create_x86(IntPtr p0, IntPtr p1);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Create@CEmbeddedDB@scdriver@@QEAAXPEB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Create_x64(IntPtr p0, IntPtr p1);

		/// <summary>
		/// The four ints follow the path in the order maxLocks, memPages, maxConnections, timeout,
		/// as OpenShared passes them.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?OpenShared@CEmbeddedDB@scdriver@@QAEXPB_WHHHH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenShared_x86(IntPtr p0, IntPtr p1, int p2, int p3, int p4, int p5);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?OpenShared@CEmbeddedDB@scdriver@@QEAAXPEB_WHHHH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenShared_x64(IntPtr p0, IntPtr p1, int p2, int p3, int p4, int p5);

		/// <summary>
		/// Same as OpenShared without the timeout argument.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?OpenInProcess@CEmbeddedDB@scdriver@@QAEXPB_WHHH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenInProcess_x86(IntPtr p0, IntPtr p1, int p2, int p3, int p4);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?OpenInProcess@CEmbeddedDB@scdriver@@QEAAXPEB_WHHH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_OpenInProcess_x64(IntPtr p0, IntPtr p1, int p2, int p3, int p4);

		/// <summary>
		/// p1 is the native connection object that becomes connected.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Connect@CEmbeddedDB@scdriver@@QAEXPAVCConnection@2@@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Connect_x86(IntPtr p0, IntPtr p1);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Connect@CEmbeddedDB@scdriver@@QEAAXPEAVCConnection@2@@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Connect_x64(IntPtr p0, IntPtr p1);

		/// <summary>
		/// Close and Shutdown take only the this pointer.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Close@CEmbeddedDB@scdriver@@QAEXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Close_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Close@CEmbeddedDB@scdriver@@QEAAXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Close_x64(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Shutdown@CEmbeddedDB@scdriver@@QAEXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Shutdown_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Shutdown@CEmbeddedDB@scdriver@@QEAAXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CEmbeddedDB_Shutdown_x64(IntPtr p0);

		/// <summary>
		/// The embedded engine must have been unpacked; the native constructor then runs in place
		/// on memory of the size the native library reports.
		/// </summary>
		public CEmbeddedDB()
		{
			// Reading the shared dependency loads the client before this constructor's native calls
			// are bound, even when no connection has been made yet.
			CConnectionInternal.nativeClient.CheckClientNativeLoaded();
			// Checked before the native constructor, which is given the path this dependency
			// exposes.
			new ObbetecDBDLLDependency().CheckEmbeddedNativeLoaded();
			// A 4-byte IntPtr means a 32-bit process and the x86 library.
			if (IntPtr.Size != 4)
			{
				this.context = Marshal.AllocHGlobal(CEmbeddedDB.CEmbeddedDB_GetSize_x64());
				// DllPath is passed unchanged as the native constructor's path pointer.
				CEmbeddedDB.CEmbeddedDB_ctor_x64(this.context, ObbetecDBDLLDependency.DllPath);
			}
			else
			{
				this.context = Marshal.AllocHGlobal(CEmbeddedDB.CEmbeddedDB_GetSize_x86());
				CEmbeddedDB.CEmbeddedDB_ctor_x86(this.context, ObbetecDBDLLDependency.DllPath);
			}
			// Allocated last, after the native object exists.
			this.msg = Marshal.AllocHGlobal(1024);
		}

		private void ReleaseNative()
		{
			// The pointers are zeroed after release, so ReleaseNative can run more than once.
			if (this.context != IntPtr.Zero)
			{
				if (IntPtr.Size != 4)
				{
					CEmbeddedDB.CEmbeddedDB_dtor_x64(this.context);
				}
				else
				{
					CEmbeddedDB.CEmbeddedDB_dtor_x86(this.context);
				}
				// Freed after the destructor, which still uses this memory.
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
		/// Asks the native object to create a database at the given path.
		/// </summary>
		public void Create(string _path)
		{
			// The Unicode copy of the path stays allocated until the native call has returned.
			using (UnicodeString unicodeString = new UnicodeString(_path))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					// The handler is installed on msg before the native call; end_handler runs
					// only if the call returns normally.
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						CEmbeddedDB.CEmbeddedDB_Create_x64(this.context, unicodeString.Value);
					}
					else
					{
						CEmbeddedDB.CEmbeddedDB_Create_x86(this.context, unicodeString.Value);
					}
					__node_exception.end_handler();
				}
			}
		}

		/// <summary>
		/// Opens the database at the path; the four ints reach the native call unchanged and in
		/// signature order.
		/// </summary>
		public void OpenShared(string _path, int maxLocks, int memPages, int maxConnections, int timeout)
		{
			using (UnicodeString unicodeString = new UnicodeString(_path))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						// The path pointer is valid only inside the using block, so the native
						// side has it only for this call.
						CEmbeddedDB.CEmbeddedDB_OpenShared_x64(this.context, unicodeString.Value, maxLocks, memPages, maxConnections, timeout);
					}
					else
					{
						CEmbeddedDB.CEmbeddedDB_OpenShared_x86(this.context, unicodeString.Value, maxLocks, memPages, maxConnections, timeout);
					}
					__node_exception.end_handler();
				}
			}
		}

		/// <summary>
		/// Opens the database for this process alone; another process cannot open it meanwhile.
		/// </summary>
		public void OpenInProcess(string _path, int maxLocks, int memPages, int maxConnections)
		{
			// Same sequence as OpenShared, minus the timeout argument.
			using (UnicodeString unicodeString = new UnicodeString(_path))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						CEmbeddedDB.CEmbeddedDB_OpenInProcess_x64(this.context, unicodeString.Value, maxLocks, memPages, maxConnections);
					}
					else
					{
						CEmbeddedDB.CEmbeddedDB_OpenInProcess_x86(this.context, unicodeString.Value, maxLocks, memPages, maxConnections);
					}
					__node_exception.end_handler();
				}
			}
		}

		/// <summary>
		/// conn.context is connected to this database as the native connection.
		/// </summary>
		public void Connect(CConnectionInternal conn)
		{
			// No string is converted here; only the two native pointers go across.
			using (_node_exception __node_exception = new _node_exception(this.msg))
			{
				_node_exception.SetExceptionHandler(__node_exception.msg);
				if (IntPtr.Size != 4)
				{
					// conn.context must already hold a constructed native connection object.
					CEmbeddedDB.CEmbeddedDB_Connect_x64(this.context, conn.context);
				}
				else
				{
					CEmbeddedDB.CEmbeddedDB_Connect_x86(this.context, conn.context);
				}
				__node_exception.end_handler();
			}
		}

		/// <summary>
		/// Runs the native Close under the same exception handler as the other calls.
		/// </summary>
		public void Close()
		{
			using (_node_exception __node_exception = new _node_exception(this.msg))
			{
				_node_exception.SetExceptionHandler(__node_exception.msg);
				if (IntPtr.Size != 4)
				{
					CEmbeddedDB.CEmbeddedDB_Close_x64(this.context);
				}
				else
				{
					CEmbeddedDB.CEmbeddedDB_Close_x86(this.context);
				}
				__node_exception.end_handler();
			}
		}

		/// <summary>
		/// Runs the native Shutdown under the same exception handler.
		/// </summary>
		public void Shutdown()
		{
			using (_node_exception __node_exception = new _node_exception(this.msg))
			{
				_node_exception.SetExceptionHandler(__node_exception.msg);
				if (IntPtr.Size != 4)
				{
					CEmbeddedDB.CEmbeddedDB_Shutdown_x64(this.context);
				}
				else
				{
					CEmbeddedDB.CEmbeddedDB_Shutdown_x86(this.context);
				}
				__node_exception.end_handler();
			}
		}

		/// <summary>
		/// Both Dispose paths call ReleaseNative.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			this.ReleaseNative();
		}

		/// <summary>
		/// Calling Dispose again is harmless because ReleaseNative zeroes its pointers.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
