/*
 * Wraps a native connection object that lives in unmanaged memory and is driven through a 32-bit
 * or 64-bit library. The constructor asks the library for the object's size, allocates that many
 * bytes, and runs the native constructor in them. Every later call passes that block as the
 * instance pointer and picks the x86 or x64 import by IntPtr.Size. Calls that can fail natively
 * are bracketed by a _node_exception built over a per-connection message buffer. Lifetime is
 * reference counted: the last Release disposes any enlistment, closes the connection, disposes the
 * embedded database and frees both unmanaged blocks.
 */
namespace Obbetec.Data.GarveDex
{
    using System;
    using System.Data;
    using System.Runtime.InteropServices;
    using System.Transactions;

    /// <summary>
    /// Owns two unmanaged blocks, context and msg, which FreeNative frees. Instances are shared
    /// through AddRef and Release rather than disposed directly by each user.
    /// </summary>
    public class CConnectionInternal : IDisposable
    {
        /// <summary>
        /// Static and shared by every instance. The constructor calls CheckClientNativeLoaded on it
        /// before the first native entry point is used.
        /// </summary>
        public static ScdriverDLLDependency nativeClient = new ScdriverDLLDependency();
        /// <summary>
        /// Unmanaged block holding the native object. It is the first argument of every ThisCall
        /// import, so it is the native instance pointer. It is zero once FreeNative has run.
        /// </summary>
        public IntPtr context;
        /// <summary>
        /// 1024-byte buffer allocated once per connection and reused by each call that builds a
        /// _node_exception. Calls on one instance therefore share it.
        /// </summary>
        public IntPtr msg;
        /// <summary>
        /// Nothing in this class assigns this field.
        /// </summary>
        public ConnectionState state;
        /// <summary>
        /// Starts at 0. AddRef and EnlistTransaction add one, and Release tears the connection down
        /// when the count reaches exactly zero.
        /// </summary>
        public int ref_count;
        public int nested_tran;
        /// <summary>
        /// Set by EnlistTransaction when an ambient transaction is found. Its scope is compared
        /// with Transaction.Current on later enlist calls, and the last Release disposes and clears
        /// it.
        /// </summary>
        public ObbetecEnlistment enlistment;
        /// <summary>
        /// Disposed and cleared by the last Release, after the native connection has been closed.
        /// </summary>
        public ObbetecEmbedded embdb;

        /// <summary>
        /// Each native method is imported twice, from the x86 and the x64 library, with the entry
        /// point name each library exports. Under ThisCall, p0 is the object pointer, which is
        /// always context here.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CConnection@scdriver@@QAE@XZ")]
        public static extern void ctor_x86(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??0CConnection@scdriver@@QEAA@XZ")]
        public static extern void ctor_x64(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CConnection@scdriver@@QAE@XZ")]
        public static extern void dtor_x86(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="??1CConnection@scdriver@@QEAA@XZ")]
        public static extern void dtor_x64(IntPtr p0);
        /// <summary>
        /// p1 is an output buffer and p2 its size in bytes; GetVersion passes 128.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Version@CConnection@scdriver@@QAEXPADH@Z")]
        public static extern void _Version_x86(IntPtr p0, IntPtr p1, int p2);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Version@CConnection@scdriver@@QEAAXPEADH@Z")]
        public static extern void _Version_x64(IntPtr p0, IntPtr p1, int p2);
        /// <summary>
        /// p1 points to the host string taken from a UnicodeString's Value. The next three
        /// arguments are the port, priority and inst values passed through unchanged from Connect.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?ConnectServer@CConnection@scdriver@@QAEXPB_WHGJ@Z")]
        public static extern void _Connect_x86(IntPtr p0, IntPtr p1, int p2, ushort p3, int p4);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?ConnectServer@CConnection@scdriver@@QEAAXPEB_WHGJ@Z")]
        public static extern void _Connect_x64(IntPtr p0, IntPtr p1, int p2, ushort p3, int p4);
        /// <summary>
        /// The three pointer arguments are the database, user name and password strings, in that
        /// order, as SetDatabase passes them.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetDatabase@CConnection@scdriver@@QAEXGPB_W00@Z")]
        public static extern void _SetDatabase_x86(IntPtr p0, ushort p1, IntPtr p2, IntPtr p3, IntPtr p4);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetDatabase@CConnection@scdriver@@QEAAXGPEB_W00@Z")]
        public static extern void _SetDatabase_x64(IntPtr p0, ushort p1, IntPtr p2, IntPtr p3, IntPtr p4);
        /// <summary>
        /// Both pointers are output buffers that GetDatabase allocates at 128 bytes each and reads
        /// back as UTF-16.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetDatabase@CConnection@scdriver@@QAEXPA_W0@Z")]
        public static extern void _GetDatabase_x86(IntPtr p0, IntPtr p1, IntPtr p2);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetDatabase@CConnection@scdriver@@QEAAXPEA_W0@Z")]
        public static extern void _GetDatabase_x64(IntPtr p0, IntPtr p1, IntPtr p2);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Cancel@CConnection@scdriver@@QAEXXZ")]
        public static extern void _Cancel_x86(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Cancel@CConnection@scdriver@@QEAAXXZ")]
        public static extern void _Cancel_x64(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Close@CConnection@scdriver@@QAEXXZ")]
        public static extern void _Close_x86(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Close@CConnection@scdriver@@QEAAXXZ")]
        public static extern void _Close_x64(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetCompletionStatus@CConnection@scdriver@@QAEXXZ")]
        public static extern void _GetCompletionStatus_x86(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?GetCompletionStatus@CConnection@scdriver@@QEAAXXZ")]
        public static extern void _GetCompletionStatus_x64(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?BeginTransaction@CConnection@scdriver@@QAEXW4TRAN_ISOLATION_LEVEL@2@@Z")]
        public static extern void _BeginTransaction_x86(IntPtr p0, TRAN_ISOLATION_LEVEL p1);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?BeginTransaction@CConnection@scdriver@@QEAAXW4TRAN_ISOLATION_LEVEL@2@@Z")]
        public static extern void _BeginTransaction_x64(IntPtr p0, TRAN_ISOLATION_LEVEL p1);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?AbortTransaction@CConnection@scdriver@@QAEXXZ")]
        public static extern void _AbortTransaction_x86(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?AbortTransaction@CConnection@scdriver@@QEAAXXZ")]
        public static extern void _AbortTransaction_x64(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?CommitTransaction@CConnection@scdriver@@QAEXXZ")]
        public static extern void _CommitTransaction_x86(IntPtr p0);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?CommitTransaction@CConnection@scdriver@@QEAAXXZ")]
        public static extern void _CommitTransaction_x64(IntPtr p0);
        /// <summary>
        /// Execute passes a zero pointer for p2 and 0 for p3.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Execute@CConnection@scdriver@@QAEXPB_WPAEH@Z")]
        public static extern void _Execute_x86(IntPtr p0, IntPtr p1, IntPtr p2, int p3);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?Execute@CConnection@scdriver@@QEAAXPEB_WPEAEH@Z")]
        public static extern void _Execute_x64(IntPtr p0, IntPtr p1, IntPtr p2, int p3);
        /// <summary>
        /// p2 is an output buffer read back as UTF-16, and p3 is its size in bytes, the idql value
        /// given to ShowDQL.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?ShowDQL@CConnection@scdriver@@QAEXPB_WPA_WH@Z")]
        public static extern void _ShowDQL_x86(IntPtr p0, IntPtr p1, IntPtr p2, int p3);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?ShowDQL@CConnection@scdriver@@QEAAXPEB_WPEA_WH@Z")]
        public static extern void _ShowDQL_x64(IntPtr p0, IntPtr p1, IntPtr p2, int p3);
        /// <summary>
        /// The delegate is marshalled as a function pointer. The marshaller does not keep the
        /// delegate alive after the call returns, so the caller must hold a reference for as long
        /// as the native side may invoke it.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetConnectionStateCallback@CConnection@scdriver@@QAEXW4CONNECTION_EVENT@2@P6GXPAV12@PAX@Z2@Z")]
        public static extern void _SetConnectionStateCallback_x86(IntPtr p0, CONNECTION_EVENT p1, [MarshalAs(UnmanagedType.FunctionPtr)] CONNECTION_STATE_CALLBACK p2, IntPtr p3);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetConnectionStateCallback@CConnection@scdriver@@QEAAXW4CONNECTION_EVENT@2@P6AXPEAV12@PEAX@Z2@Z")]
        public static extern void _SetConnectionStateCallback_x64(IntPtr p0, CONNECTION_EVENT p1, [MarshalAs(UnmanagedType.FunctionPtr)] CONNECTION_STATE_CALLBACK p2, IntPtr p3);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?ResetConnectionStateCallback@CConnection@scdriver@@QAEXW4CONNECTION_EVENT@2@@Z")]
        public static extern void _ResetConnectionStateCallback_x86(IntPtr p0, CONNECTION_EVENT p1);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?ResetConnectionStateCallback@CConnection@scdriver@@QEAAXW4CONNECTION_EVENT@2@@Z")]
        public static extern void _ResetConnectionStateCallback_x64(IntPtr p0, CONNECTION_EVENT p1);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetLanguage@CConnection@scdriver@@QAEXW4CONNECTION_LANG@2@@Z")]
        public static extern void _SetLanguage_x86(IntPtr p0, CONNECTION_LANG p1);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetLanguage@CConnection@scdriver@@QEAAXW4CONNECTION_LANG@2@@Z")]
        public static extern void _SetLanguage_x64(IntPtr p0, CONNECTION_LANG p1);
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetTimeout@CConnection@scdriver@@QAEXJ@Z")]
        public static extern void _SetTimeout_x86(IntPtr p0, int p1);
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.ThisCall, EntryPoint="?SetTimeout@CConnection@scdriver@@QEAAXJ@Z")]
        public static extern void _SetTimeout_x64(IntPtr p0, int p1);
        /// <summary>
        /// Static StdCall import returning the native object's size in bytes. Only the constructor
        /// uses it, to size the context block.
        /// </summary>
        [DllImport("Obbetec.Data.GarveDexNative.x86.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CConnection@scdriver@@SGHXZ")]
        public static extern int CConnection_GetSize_x86();
        [DllImport("Obbetec.Data.GarveDexNative.x64.dll", CallingConvention=CallingConvention.StdCall, EntryPoint="?get_class_size@CConnection@scdriver@@SAHXZ")]
        public static extern int CConnection_GetSize_x64();
       
        /// <summary>
        /// Order matters: the library check must precede the first native call (the size query),
        /// and the block must be allocated before the native constructor runs in it. ref_count
        /// starts at 0, so the creator must call AddRef to take ownership.
        /// </summary>
        public CConnectionInternal()
        {
            // 0x400 is 1024 bytes, kept for the whole life of the connection and freed only by
            // FreeNative.
            this.msg = Marshal.AllocHGlobal(0x400);
            this.ref_count = 0;
            nativeClient.CheckClientNativeLoaded();
            int size;
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one. This test chooses
            // between the two libraries here and in every method below.
            if (IntPtr.Size == 4)
            {
                size = CConnection_GetSize_x86();
            }
            else
            {
                size = CConnection_GetSize_x64();
            }
            // AllocHGlobal does not zero the memory. The native constructor called next is what
            // initialises it, so no native method may be called on context before it.
            this.context = Marshal.AllocHGlobal(size);
            if (IntPtr.Size == 4)
            {
                ctor_x86(this.context);
            }
            else
            {
                ctor_x64(this.context);
            }
        }

        /// <summary>
        /// With disposing false nothing is freed. Only the true path reaches FreeNative.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.FreeNative();
            }
        }

        /// <summary>
        /// Release calls this when the count reaches zero. Calling it directly while other holders
        /// still use the connection frees context under them.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The native destructor must run before FreeHGlobal, the reverse of construction. context
        /// and msg are reset to zero after freeing so a repeated call skips them.
        /// </summary>
        private void FreeNative()
        {
            if (this.context != IntPtr.Zero)
            {
                if (IntPtr.Size == 4)
                {
                    dtor_x86(this.context);
                }
                else
                {
                    dtor_x64(this.context);
                }
                Marshal.FreeHGlobal(this.context);
                this.context = IntPtr.Zero;
            }
            if (this.msg != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.msg);
                this.msg = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Must be paired with a later Release. The increment is a plain ++, so the count itself
        /// gives no cross-thread ordering.
        /// </summary>
        public void AddRef()
        {
            this.ref_count++;
        }

        /// <summary>
        /// The test is for exactly zero. For example, two AddRef calls give 2, the first Release
        /// gives 1 and does nothing, and the second gives 0 and tears down. Each Release must match
        /// an earlier AddRef.
        /// </summary>
        public void Release()
        {
            if (--this.ref_count == 0)
            {
                // A ServerException from any step here is swallowed, and it skips the steps after
                // it in this block, but Dispose below still runs. Any other exception type
                // propagates and skips Dispose.
                try
                {
                    // The enlistment is disposed only if it implements IDisposable. The field is
                    // cleared either way, so later code sees no enlistment.
                    if (this.enlistment != null)
                    {
                        IDisposable disposable = this.enlistment as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                        this.enlistment = null;
                    }
                    // The native connection is closed after the enlistment is let go and before
                    // the embedded database is disposed.
                    this._Close();
                    if (this.embdb != null)
                    {
                        this.embdb.Dispose();
                        this.embdb = null;
                    }
                }
                catch (ServerException)
                {
                }
                // Frees the native object and the message buffer. After this, context is zero and
                // no native method may be called on this instance.
                this.Dispose();
            }
        }

        /// <summary>
        /// With no ambient transaction this does nothing. If an enlistment already exists for the
        /// same transaction it is a no-op, and for a different one it throws. Otherwise it takes a
        /// reference, starts a native READ_COMMITTED transaction and records the enlistment.
        /// </summary>
        public void EnlistTransaction()
        {
            System.Transactions.Transaction current = System.Transactions.Transaction.Current;
            if (current != null)
            {
                if ((this.enlistment != null) && (current != null))
                {
                    // An existing enlistment tied to a different transaction than the current one
                    // cannot be joined, so the call is refused instead of opening a second
                    // transaction.
                    if (this.enlistment.scope != current)
                    {
                        throw new ArgumentException("Unable to enlist in transaction, a local transaction already exists");
                    }
                }
                else
                {
                    // The enlistment holds its own reference, released in Commit or Rollback, so
                    // the connection outlives the caller's Release until the enlistment's is given back.
                    this.ref_count++;
                    // The native transaction that the enlistment commits or aborts begins here.
                    this.BeginTransaction(TRAN_ISOLATION_LEVEL.READ_COMMITTED);
                    // The enlistment is recorded so a repeated call in the same transaction finds
                    // it and returns without beginning another native transaction.
                    this.enlistment = new ObbetecEnlistment(this, current);
                }
            }
        }

        /// <summary>
        /// Shows the call bracket used throughout this class. SetExceptionHandler gets the buffer,
        /// the native call runs, and end_handler follows. The flag is set only if all of these
        /// complete. On an exception the finally disposes the handler; on success the line after
        /// the finally does. Either way, msg is disposed exactly once.
        /// </summary>
        public void _Close()
        {
            _node_exception msg = new _node_exception(this.msg);
            bool flag = false;
            try
            {
                _node_exception.SetExceptionHandler(msg.msg);
                if (IntPtr.Size == 4)
                {
                    _Close_x86(this.context);
                }
                else
                {
                    _Close_x64(this.context);
                }
                msg.end_handler();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    msg.Dispose();
                }
            }
            msg.Dispose();
        }

        /// <summary>
        /// Same handler bracket as _Close, around the native cancel call on this connection.
        /// </summary>
        public void Cancel()
        {
            _node_exception msg = new _node_exception(this.msg);
            bool flag = false;
            try
            {
                _node_exception.SetExceptionHandler(msg.msg);
                if (IntPtr.Size == 4)
                {
                    _Cancel_x86(this.context);
                }
                else
                {
                    _Cancel_x64(this.context);
                }
                msg.end_handler();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    msg.Dispose();
                }
            }
            msg.Dispose();
        }

        /// <summary>
        /// Uses no handler bracket. The version is read from a 128-byte buffer as ANSI text, and
        /// the buffer is freed before returning.
        /// </summary>
        public string GetVersion()
        {
            int size = 0x80;
            IntPtr ptr = Marshal.AllocHGlobal(size);
            // Writing a zero first byte means the result is an empty string if the native side
            // writes nothing into the buffer.
            Marshal.WriteByte(ptr, 0);
            if (IntPtr.Size == 4)
            {
                _Version_x86(this.context, ptr, size);
            }
            else
            {
                _Version_x64(this.context, ptr, size);
            }
            // PtrToStringAnsi reads up to the first zero byte, so the native side must terminate
            // the text within the 128 bytes given.
            string version = Marshal.PtrToStringAnsi(ptr);
            Marshal.FreeHGlobal(ptr);
            return version;
        }

        /// <summary>
        /// Two nested guards: the outer one owns the host string, and the inner one is the handler
        /// bracket. Each flag ensures its object is disposed exactly once, whether the call
        /// completes or throws. Port, priority and inst are passed through unchanged.
        /// </summary>
        public void Connect(string _host, int port, ushort priority, int inst)
        {
            UnicodeString str = new UnicodeString(_host);
            bool flag = false;
            try
            {
                _node_exception msg = new _node_exception(this.msg);
                bool flag2 = false;
                try
                {
                    _node_exception.SetExceptionHandler(msg.msg);
                    if (IntPtr.Size == 4)
                    {
                        _Connect_x86(this.context, str.Value, port, priority, inst);
                    }
                    else
                    {
                        _Connect_x64(this.context, str.Value, port, priority, inst);
                    }
                    msg.end_handler();
                    flag2 = true;
                }
                finally
                {
                    if (!flag2)
                    {
                        msg.Dispose();
                    }
                }
                msg.Dispose();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    str.Dispose();
                }
            }
            str.Dispose();
        }

        /// <summary>
        /// Same nesting as Connect. The command text is passed as a UnicodeString's Value, and the
        /// two extra arguments are a zero pointer and 0.
        /// </summary>
        public void Execute(string _cmd)
        {
            UnicodeString str = new UnicodeString(_cmd);
            bool flag = false;
            try
            {
                _node_exception msg = new _node_exception(this.msg);
                bool flag2 = false;
                try
                {
                    _node_exception.SetExceptionHandler(msg.msg);
                    if (IntPtr.Size == 4)
                    {
                        _Execute_x86(this.context, str.Value, IntPtr.Zero, 0);
                    }
                    else
                    {
                        _Execute_x64(this.context, str.Value, IntPtr.Zero, 0);
                    }
                    msg.end_handler();
                    flag2 = true;
                }
                finally
                {
                    if (!flag2)
                    {
                        msg.Dispose();
                    }
                }
                msg.Dispose();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    str.Dispose();
                }
            }
            str.Dispose();
        }

        /// <summary>
        /// The isolation level is passed through unchanged. EnlistTransaction always asks for
        /// READ_COMMITTED.
        /// </summary>
        public void BeginTransaction(TRAN_ISOLATION_LEVEL iso)
        {
            _node_exception msg = new _node_exception(this.msg);
            bool flag = false;
            try
            {
                _node_exception.SetExceptionHandler(msg.msg);
                if (IntPtr.Size == 4)
                {
                    _BeginTransaction_x86(this.context, iso);
                }
                else
                {
                    _BeginTransaction_x64(this.context, iso);
                }
                msg.end_handler();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    msg.Dispose();
                }
            }
            msg.Dispose();
        }

        /// <summary>
        /// Handler-bracketed native abort. Nothing in this class changes enlistment or ref_count
        /// here.
        /// </summary>
        public void AbortTransaction()
        {
            _node_exception msg = new _node_exception(this.msg);
            bool flag = false;
            try
            {
                _node_exception.SetExceptionHandler(msg.msg);
                if (IntPtr.Size == 4)
                {
                    _AbortTransaction_x86(this.context);
                }
                else
                {
                    _AbortTransaction_x64(this.context);
                }
                msg.end_handler();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    msg.Dispose();
                }
            }
            msg.Dispose();
        }

        /// <summary>
        /// Handler-bracketed native commit. Like AbortTransaction, it leaves enlistment and
        /// ref_count as they are.
        /// </summary>
        public void CommitTransaction()
        {
            _node_exception msg = new _node_exception(this.msg);
            bool flag = false;
            try
            {
                _node_exception.SetExceptionHandler(msg.msg);
                if (IntPtr.Size == 4)
                {
                    _CommitTransaction_x86(this.context);
                }
                else
                {
                    _CommitTransaction_x64(this.context);
                }
                msg.end_handler();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    msg.Dispose();
                }
            }
            msg.Dispose();
        }

        /// <summary>
        /// Returns nothing to managed code and follows the same handler bracket as the other calls.
        /// </summary>
        public void GetCompletionStatus()
        {
            _node_exception msg = new _node_exception(this.msg);
            bool flag = false;
            try
            {
                _node_exception.SetExceptionHandler(msg.msg);
                if (IntPtr.Size == 4)
                {
                    _GetCompletionStatus_x86(this.context);
                }
                else
                {
                    _GetCompletionStatus_x64(this.context);
                }
                msg.end_handler();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    msg.Dispose();
                }
            }
            msg.Dispose();
        }

        /// <summary>
        /// idql is the output buffer size in bytes, and the result is read as UTF-16. For example,
        /// idql 512 leaves room for 255 characters plus the two-byte terminator.
        /// </summary>
        public void ShowDQL(string _sql, ref string _dql, int idql)
        {
            UnicodeString str = new UnicodeString(_sql);
            bool flag = false;
            try
            {
                IntPtr ptr = Marshal.AllocHGlobal(idql);
                _node_exception msg = new _node_exception(this.msg);
                bool flag2 = false;
                try
                {
                    _node_exception.SetExceptionHandler(msg.msg);
                    if (IntPtr.Size == 4)
                    {
                        _ShowDQL_x86(this.context, str.Value, ptr, idql);
                    }
                    else
                    {
                        _ShowDQL_x64(this.context, str.Value, ptr, idql);
                    }
                    // The text is copied out before the buffer is freed. Reading ptr after the
                    // FreeHGlobal on the next line would touch released memory.
                    _dql = Marshal.PtrToStringUni(ptr);
                    Marshal.FreeHGlobal(ptr);
                    msg.end_handler();
                    flag2 = true;
                }
                finally
                {
                    if (!flag2)
                    {
                        msg.Dispose();
                    }
                }
                msg.Dispose();
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    str.Dispose();
                }
            }
            str.Dispose();
        }

        /// <summary>
        /// Three strings, each with its own try/finally, so all three are disposed even if the
        /// native call throws. They are disposed in reverse order: password, then username, then
        /// database.
        /// </summary>
        public void SetDatabase(ushort priority, string _database, string _username, string _password)
        {
            UnicodeString database = new UnicodeString(_database);
            bool flag = false;
            try
            {
                UnicodeString username = new UnicodeString(_username);
                try
                {
                    UnicodeString password = new UnicodeString(_password);
                    try
                    {
                        _node_exception msg = new _node_exception(this.msg);
                        bool flag2 = false;
                        try
                        {
                            _node_exception.SetExceptionHandler(msg.msg);
                            if (IntPtr.Size == 4)
                            {
                                _SetDatabase_x86(this.context, priority, database.Value, username.Value, password.Value);
                            }
                            else
                            {
                                _SetDatabase_x64(this.context, priority, database.Value, username.Value, password.Value);
                            }
                            msg.end_handler();
                            flag2 = true;
                        }
                        finally
                        {
                            if (!flag2)
                            {
                                msg.Dispose();
                            }
                        }
                        msg.Dispose();
                    }
                    finally
                    {
                        password.Dispose();
                    }
                }
                finally
                {
                    username.Dispose();
                }
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    database.Dispose();
                }
            }
            database.Dispose();
        }

        /// <summary>
        /// Uses no handler bracket. Each 128-byte buffer holds at most 63 UTF-16 characters plus
        /// the terminator, and both buffers are freed after the strings are copied out.
        /// </summary>
        public void GetDatabase(ref string database, ref string username)
        {
            IntPtr ptr = Marshal.AllocHGlobal(0x80);
            IntPtr ptr2 = Marshal.AllocHGlobal(0x80);
            if (IntPtr.Size == 4)
            {
                _GetDatabase_x86(this.context, ptr, ptr2);
            }
            else
            {
                _GetDatabase_x64(this.context, ptr, ptr2);
            }
            database = Marshal.PtrToStringUni(ptr);
            username = Marshal.PtrToStringUni(ptr2);
            Marshal.FreeHGlobal(ptr);
            Marshal.FreeHGlobal(ptr2);
        }

        /// <summary>
        /// Passes the language value straight to the native object, without a handler bracket.
        /// </summary>
        public void SetLanguage(CONNECTION_LANG tlang)
        {
            if (IntPtr.Size == 4)
            {
                _SetLanguage_x86(this.context, tlang);
            }
            else
            {
                _SetLanguage_x64(this.context, tlang);
            }
        }

        /// <summary>
        /// Passes timeout straight to the native object, without a handler bracket. Units and range
        /// are whatever the native side expects.
        /// </summary>
        public void SetTimeout(int timeout)
        {
            if (IntPtr.Size == 4)
            {
                _SetTimeout_x86(this.context, timeout);
            }
            else
            {
                _SetTimeout_x64(this.context, timeout);
            }
        }

        /// <summary>
        /// Registers _func for one event kind, with _data passed through as the fourth native
        /// argument. No handler bracket is used, and _func must stay referenced until
        /// ResetConnectionStateCallback removes it.
        /// </summary>
        public void SetConnectionStateCallback(CONNECTION_EVENT _event, CONNECTION_STATE_CALLBACK _func, IntPtr _data)
        {
            if (IntPtr.Size == 4)
            {
                _SetConnectionStateCallback_x86(this.context, _event, _func, _data);
            }
            else
            {
                _SetConnectionStateCallback_x64(this.context, _event, _func, _data);
            }
        }

        /// <summary>
        /// Removes the callback registered for this event kind. After this returns, the delegate
        /// passed to SetConnectionStateCallback for it no longer needs to be kept alive here.
        /// </summary>
        public void ResetConnectionStateCallback(CONNECTION_EVENT _event)
        {
            if (IntPtr.Size == 4)
            {
                _ResetConnectionStateCallback_x86(this.context, _event);
            }
            else
            {
                _ResetConnectionStateCallback_x64(this.context, _event);
            }
        }
    }
}
