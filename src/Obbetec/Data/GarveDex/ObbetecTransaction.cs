/*
 * Tracks a transaction on an internal connection. The constructor records the connection's state
 * and adds one reference, and Dispose releases that reference once. Commit and Rollback end the
 * transaction through the connection and, if the connection was Closed at the start, release it
 * once more.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    public class ObbetecTransaction: DbTransaction
    {
        private IsolationLevel iso;
        private ConnectionState originalState;
        private CConnectionInternal connection;

        public override IsolationLevel IsolationLevel
        {
            get
            {
                return this.iso;
            }
        }

        public ObbetecTransaction(IsolationLevel iso, CConnectionInternal connection)
        {
            this.iso = iso;
            this.connection = connection;
            bool flag = false;
            try
            {
                this.originalState = this.connection.state;
                // This reference is what Release gives back on Dispose, so every constructed
                // transaction must be disposed to balance it.
                this.connection.ref_count = this.connection.ref_count + 1;
                flag = true;
            }
            finally
            {
                if (!flag)
                    base.Dispose(true);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.Release();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                // The finalizer path also releases the connection reference before base disposal.
                try
                {
                    this.Release();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private void Release()
        {
            if (this.connection == null)
                return;
            this.connection.Release();
            // Clearing the field makes a second Dispose release nothing.
            this.connection = null;
        }

        public override void Commit()
        {
            this.connection.CommitTransaction();
            this.RestoreConnectionState();
        }

        public override void Rollback()
        {
            this.connection.AbortTransaction();
            this.RestoreConnectionState();
        }

        /// <summary>
        /// Connection therefore returns null for this transaction.
        /// </summary>
        protected override DbConnection DbConnection
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// A transaction started on a Closed connection gives up this extra reference at commit or
        /// rollback, on top of the one that Dispose releases.
        /// </summary>
        private void RestoreConnectionState()
        {
            if (this.originalState != ConnectionState.Closed)
                return;
            this.connection.Release();
        }
    }
}
