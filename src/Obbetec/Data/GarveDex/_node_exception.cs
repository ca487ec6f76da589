using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
	/// <summary>
	/// Error channel of one native call. The message buffer is handed to the native side, which
	/// writes a UTF-16 message there when the call fails; end_handler turns that message into a
	/// ServerException.
	/// </summary>
	internal class _node_exception : IDisposable
	{
		public IntPtr msg;

		[DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.Cdecl, EntryPoint="?SetExceptionHandler@_node_exception@scdriver@@SAXPA_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void SetExceptionHandler_x86(IntPtr p0);

		[DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.Cdecl, EntryPoint="?SetExceptionHandler@_node_exception@scdriver@@SAXPEA_W@Z")]
		[MethodImpl(MethodImplOptions.ForwardRef)]
		private static extern void SetExceptionHandler_x64(IntPtr p0);

		/// <summary>
		/// Clears the first byte, so a message left from an earlier call is not raised again.
		/// </summary>
		public _node_exception(IntPtr _msg)
		{
			this.msg = _msg;
			Marshal.WriteByte(this.msg, 0);
		}

		public static void SetExceptionHandler(IntPtr _msg)
		{
			if (IntPtr.Size != 4)
			{
				_node_exception.SetExceptionHandler_x64(_msg);
			}
			else
			{
				_node_exception.SetExceptionHandler_x86(_msg);
			}
		}

		public void end_handler()
		{
			if (Marshal.ReadByte(this.msg) != 0)
			{
				throw new ServerException(Marshal.PtrToStringUni(this.msg));
			}
		}

		/// <summary>
		/// Releases the handler, so the native side writes nowhere until the next call sets one.
		/// </summary>
		public void Dispose()
		{
			_node_exception.SetExceptionHandler(IntPtr.Zero);
		}
	}
}
