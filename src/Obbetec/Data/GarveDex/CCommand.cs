/*
 * Wraps one native CCommand object in unmanaged memory and forwards command preparation, parameter
 * binding, execution and recordset opening to the native library. Construction queries the class
 * size, allocates that many bytes and runs the native constructor in place. Release runs the
 * destructor before freeing the block. Each public operation marshals its string, installs the
 * handler over the shared 1024-byte msg buffer, calls the x64 or x86 export chosen by IntPtr.Size,
 * and then calls end_handler. The prepare calls take a connection's context, and Open takes a
 * recordset's context, so those objects must still be alive when passed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	internal class CCommand : IDisposable
	{
		/// <summary>
		/// Public, so other code can read this native address. It is the this argument of every
		/// ThisCall import and becomes IntPtr.Zero after ReleaseNative.
		/// </summary>
		public IntPtr context;

		/// <summary>
		/// A public 1024-byte unmanaged buffer that every operation hands to a new _node_exception
		/// rather than allocating one per call. It is freed and zeroed in ReleaseNative.
		/// </summary>
		public IntPtr msg;

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CCommand@scdriver@@QAE@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_ctor_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CCommand@scdriver@@QEAA@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_ctor_x64(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CCommand@scdriver@@QAE@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_dtor_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CCommand@scdriver@@QEAA@XZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_dtor_x64(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?PrepareText@CCommand@scdriver@@QAEXPAVCConnection@2@PB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_PrepareText_x86(IntPtr p0, IntPtr p1, IntPtr p2);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?PrepareText@CCommand@scdriver@@QEAAXPEAVCConnection@2@PEB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_PrepareText_x64(IntPtr p0, IntPtr p1, IntPtr p2);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?PrepareProcedure@CCommand@scdriver@@QAEXPAVCConnection@2@PB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_PrepareProcedure_x86(IntPtr p0, IntPtr p1, IntPtr p2);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?PrepareProcedure@CCommand@scdriver@@QEAAXPEAVCConnection@2@PEB_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_PrepareProcedure_x64(IntPtr p0, IntPtr p1, IntPtr p2);

		/// <summary>
		/// Each platform has two AddParameter exports. One takes a data pointer and an int size,
		/// and the other takes only name, direction and type. The two managed AddParameter
		/// overloads map onto them by argument count.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?AddParameter@CCommand@scdriver@@QAEXPB_WW4DBPARAMETER_DIRECTION@2@W4DATA_TYPE@2@PAXH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_AddParameter_x86(IntPtr p0, IntPtr p1, DBPARAMETER_DIRECTION p2, DATA_TYPE p3, IntPtr p4, int size);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?AddParameter@CCommand@scdriver@@QAEXPB_WW4DBPARAMETER_DIRECTION@2@W4DATA_TYPE@2@@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_AddParameter_x86(IntPtr p0, IntPtr p1, DBPARAMETER_DIRECTION p2, DATA_TYPE p3);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?AddParameter@CCommand@scdriver@@QEAAXPEB_WW4DBPARAMETER_DIRECTION@2@W4DATA_TYPE@2@PEAXH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_AddParameter_x64(IntPtr p0, IntPtr p1, DBPARAMETER_DIRECTION p2, DATA_TYPE p3, IntPtr p4, int size);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?AddParameter@CCommand@scdriver@@QEAAXPEB_WW4DBPARAMETER_DIRECTION@2@W4DATA_TYPE@2@@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_AddParameter_x64(IntPtr p0, IntPtr p1, DBPARAMETER_DIRECTION p2, DATA_TYPE p3);

		/// <summary>
		/// The native result comes back as a signed byte. The DATA_TYPE is passed by reference as a
		/// 4-byte integer, so the native side can write a value back into the caller's variable.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetParameter@CCommand@scdriver@@QAE_NPB_WPAW4DATA_TYPE@2@PAXH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern sbyte CCommand_GetParameter_x86(IntPtr p0, IntPtr p1, [MarshalAs(UnmanagedType.I4)] ref DATA_TYPE p2, IntPtr p3, int p4);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetParameter@CCommand@scdriver@@QEAA_NPEB_WPEAW4DATA_TYPE@2@PEAXH@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern sbyte CCommand_GetParameter_x64(IntPtr p0, IntPtr p1, [MarshalAs(UnmanagedType.I4)] ref DATA_TYPE p2, IntPtr p3, int p4);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Execute@CCommand@scdriver@@QAEXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_Execute_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Execute@CCommand@scdriver@@QEAAXXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_Execute_x64(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Open@CCommand@scdriver@@QAEXPAVCRecordset@2@@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_Open_x86(IntPtr p0, IntPtr p1);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Open@CCommand@scdriver@@QEAAXPEAVCRecordset@2@@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void CCommand_Open_x64(IntPtr p0, IntPtr p1);

		/// <summary>
		/// This byte count sizes the block that the native constructor runs on.
		/// </summary>
		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CCommand@scdriver@@SGHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CCommand_GetSize_x86();

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CCommand@scdriver@@SAHXZ")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern int CCommand_GetSize_x64();

		public CCommand()
		{
			// The ScdriverDLLDependency instance is created and dropped without being stored.
			new ScdriverDLLDependency();
			// IntPtr.Size of 8, in a 64-bit process, picks the x64 exports. A size of 4 picks the
			// x86 ones.
			if (IntPtr.Size != 4)
			{
				// The size comes from the same library whose constructor will fill the block, so
				// the allocation matches that build's object layout.
				this.context = Marshal.AllocHGlobal(CCommand.CCommand_GetSize_x64());
				CCommand.CCommand_ctor_x64(this.context);
			}
			else
			{
				this.context = Marshal.AllocHGlobal(CCommand.CCommand_GetSize_x86());
				CCommand.CCommand_ctor_x86(this.context);
			}
			this.msg = Marshal.AllocHGlobal(1024);
		}

		/// <summary>
		/// Releases the native memory and suppresses finalization in one step.
		/// </summary>
		private void OnDispose()
		{
			this.ReleaseNative();
			GC.SuppressFinalize(this);
		}

		private void ReleaseNative()
		{
			// Each pointer is checked and zeroed on its own, so repeating ReleaseNative is a no-op
			// once both are IntPtr.Zero.
			if (this.context != IntPtr.Zero)
			{
				if (IntPtr.Size != 4)
				{
					// The destructor must run while the block is still allocated, so FreeHGlobal
					// follows it.
					CCommand.CCommand_dtor_x64(this.context);
				}
				else
				{
					CCommand.CCommand_dtor_x86(this.context);
				}
				Marshal.FreeHGlobal(this.context);
				this.context = IntPtr.Zero;
			}
			if (this.msg != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(this.msg);
				this.msg = IntPtr.Zero;
			}
		}

		public void PrepareText(CConnectionInternal conn, string _cmd)
		{
			// The string's Value pointer is only passed while this using block is open. The string
			// is disposed after the native call returns or throws.
			using (UnicodeString unicodeString = new UnicodeString(_cmd))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					// The handler is installed immediately before the native call. end_handler is
					// reached only if that call returns normally, while the using still disposes
					// the handler on an exception.
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						CCommand.CCommand_PrepareText_x64(this.context, conn.context, unicodeString.Value);
					}
					else
					{
						CCommand.CCommand_PrepareText_x86(this.context, conn.context, unicodeString.Value);
					}
					__node_exception.end_handler();
				}
			}
		}

		/// <summary>
		/// Same marshalling and handler pattern as PrepareText, but the name is sent to the
		/// PrepareProcedure export.
		/// </summary>
		public void PrepareProcedure(CConnectionInternal conn, string _proc)
		{
			using (UnicodeString unicodeString = new UnicodeString(_proc))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						CCommand.CCommand_PrepareProcedure_x64(this.context, conn.context, unicodeString.Value);
					}
					else
					{
						CCommand.CCommand_PrepareProcedure_x86(this.context, conn.context, unicodeString.Value);
					}
					__node_exception.end_handler();
				}
			}
		}

		/// <summary>
		/// data goes to the native side as a raw pointer, with size as given, and nothing here
		/// checks that size fits the buffer or the type. Keeping that memory valid is left to the
		/// caller.
		/// </summary>
		public void AddParameter(string _name, DBPARAMETER_DIRECTION direction, DATA_TYPE type, IntPtr data, int size)
		{
			using (UnicodeString unicodeString = new UnicodeString(_name))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						CCommand.CCommand_AddParameter_x64(this.context, unicodeString.Value, direction, type, data, size);
					}
					else
					{
						CCommand.CCommand_AddParameter_x86(this.context, unicodeString.Value, direction, type, data, size);
					}
					__node_exception.end_handler();
				}
			}
		}

		/// <summary>
		/// No buffer or size is sent, so this overload ties no caller memory to the parameter.
		/// </summary>
		public void AddParameter(string name, DBPARAMETER_DIRECTION direction, DATA_TYPE type)
		{
			using (UnicodeString unicodeString = new UnicodeString(name))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						CCommand.CCommand_AddParameter_x64(this.context, unicodeString.Value, direction, type);
					}
					else
					{
						CCommand.CCommand_AddParameter_x86(this.context, unicodeString.Value, direction, type);
					}
					__node_exception.end_handler();
				}
			}
		}

		/// <summary>
		/// The native byte is turned into a bool by comparing with zero: 1 gives true, and 0 gives
		/// false. dbtype may be overwritten, and data should have room for size bytes.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GetParameter(string _name, ref DATA_TYPE dbtype, IntPtr data, int size)
		{
			// flag is assigned in both branches. If the native call throws, the exception leaves
			// before the return is reached.
			bool flag;
			using (UnicodeString unicodeString = new UnicodeString(_name))
			{
				using (_node_exception __node_exception = new _node_exception(this.msg))
				{
					_node_exception.SetExceptionHandler(__node_exception.msg);
					if (IntPtr.Size != 4)
					{
						flag = CCommand.CCommand_GetParameter_x64(this.context, unicodeString.Value, ref dbtype, data, size) != 0;
					}
					else
					{
						flag = CCommand.CCommand_GetParameter_x86(this.context, unicodeString.Value, ref dbtype, data, size) != 0;
					}
					__node_exception.end_handler();
				}
			}
			return flag;
		}

		/// <summary>
		/// Only context is passed, so the native object's own state from earlier calls on it
		/// decides what runs.
		/// </summary>
		public void Execute()
		{
			using (_node_exception __node_exception = new _node_exception(this.msg))
			{
				_node_exception.SetExceptionHandler(__node_exception.msg);
				if (IntPtr.Size != 4)
				{
					CCommand.CCommand_Execute_x64(this.context);
				}
				else
				{
					CCommand.CCommand_Execute_x86(this.context);
				}
				__node_exception.end_handler();
			}
		}

		/// <summary>
		/// rec.context is passed straight to the native Open, so rec must not have released its
		/// native memory yet.
		/// </summary>
		public void Open(CRecordset rec)
		{
			using (_node_exception __node_exception = new _node_exception(this.msg))
			{
				_node_exception.SetExceptionHandler(__node_exception.msg);
				if (IntPtr.Size != 4)
				{
					CCommand.CCommand_Open_x64(this.context, rec.context);
				}
				else
				{
					CCommand.CCommand_Open_x86(this.context, rec.context);
				}
				__node_exception.end_handler();
			}
		}

		/// <summary>
		/// Both branches release the native memory. disposing only decides whether finalization is also
		/// suppressed here.
		/// </summary>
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
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Releases the native memory now and marks this object as not needing finalization.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
