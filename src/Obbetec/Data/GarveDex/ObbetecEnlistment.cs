/*
 * Joins a System.Transactions transaction as a volatile participant on behalf of one internal
 * connection. The constructor enlists it, and Prepare always votes prepared. Commit or Rollback
 * run the connection's commit or abort and then, even if that throws, dispose the connection's
 * enlistment object, clear it and release the connection. InDoubt only reports done.
 */
using System;
using System.Transactions;

namespace Obbetec.Data.GarveDex
{
    public class ObbetecEnlistment: IEnlistmentNotification
    {
        private CConnectionInternal conn;
        public Transaction scope;

        public ObbetecEnlistment(CConnectionInternal _cnn, Transaction _scope)
        {
            this.scope = _scope;
            this.conn = _cnn;
            // Enlisting inside the constructor means the transaction can call back on this object
            // as soon as it exists.
            this.scope.EnlistVolatile(this, EnlistmentOptions.None);
        }

        /// <summary>
        /// Performs the same teardown as the finally blocks below, but on the connection passed in
        /// rather than the stored one.
        /// </summary>
        public void Cleanup(CConnectionInternal conn)
        {
            IDisposable disposable = conn.enlistment as IDisposable;
            if (disposable != null)
                disposable.Dispose();
            conn.enlistment = null;
            conn.Release();
        }

        public virtual void Commit(Enlistment enlistment)
        {
            try
            {
                this.conn.CommitTransaction();
                // Done is reported only on success. On failure, the finally block still releases
                // the connection and the exception propagates.
                enlistment.Done();
            }
            finally
            {
                IDisposable disposable = this.conn.enlistment as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
                this.conn.enlistment = null;
                this.conn.Release();
            }
        }

        public virtual void InDoubt(Enlistment enlistment)
        {
            enlistment.Done();
        }

        public virtual void Prepare(PreparingEnlistment preparingEnlistment)
        {
            preparingEnlistment.Prepared();
        }

        public virtual void Rollback(Enlistment enlistment)
        {
            try
            {
                this.conn.AbortTransaction();
                enlistment.Done();
            }
            finally
            {
                IDisposable disposable = this.conn.enlistment as IDisposable;
                if (disposable != null)
                    disposable.Dispose();
                this.conn.enlistment = null;
                this.conn.Release();
            }
        }
    }
}
