/*
 * Wraps an embedded database engine. The lock, memory-page and connection limits are held in
 * fields and passed only when the database is opened, either shared or in-process. An open flag
 * makes a second open do nothing and makes every connection path throw ServerException while the
 * database is closed; Close and Shutdown clear it. Each connection path connects the connection's
 * internal handle to the engine, marks it Open and calls its EnlistTransaction.
 */
using System;
using System.Data;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    public class ObbetecEmbedded: IDisposable
    {
        private CEmbeddedDB sdkEmbedded;
        private int maxLocks;
        private int memPages;
        private int maxConnections;
        private bool isDbOpen;

        /// <summary>
        /// This property and the next two are read only by Open and OpenInProcess, so a change made
        /// while the database is open applies at the next open.
        /// </summary>
        public int MaxLocks
        {
            get
            {
                return this.maxLocks;
            }
            set
            {
                this.maxLocks = value;
            }
        }

        public int MemoryPages
        {
            get
            {
                return this.memPages;
            }
            set
            {
                this.memPages = value;
            }
        }

        public int MaxConnections
        {
            get
            {
                return this.maxConnections;
            }
            set
            {
                this.maxConnections = value;
            }
        }

        public ObbetecEmbedded()
        {
            this.sdkEmbedded = new CEmbeddedDB();
            this.maxLocks = 65536;
            this.memPages = 3000;
            this.maxConnections = 8;
            this.isDbOpen = false;
        }

        /// <summary>
        /// Both branches dispose the engine and clear the reference, so a second call does nothing.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                if (this.sdkEmbedded != null)
                {
                    this.sdkEmbedded.Dispose();
                    this.sdkEmbedded = null;
                }
                GC.SuppressFinalize(this);
            }
            else
            {
                if (this.sdkEmbedded != null)
                {
                    this.sdkEmbedded.Dispose();
                    this.sdkEmbedded = null;
                }
            }
        }

        /// <summary>
        /// Neither checks nor sets the open flag, so Open is still needed after Create.
        /// </summary>
        public void Create(string embeddedDB)
        {
            this.sdkEmbedded.Create(embeddedDB);
        }

        /// <summary>
        /// While the database is open, a call is ignored even if it names a different database.
        /// </summary>
        public void Open(string embeddedDB)
        {
            if (!this.isDbOpen)
            {
                this.sdkEmbedded.OpenShared(embeddedDB, this.maxLocks, this.memPages, this.maxConnections, 60);
                this.isDbOpen = true;
            }
        }

        public void OpenInProcess(string embeddedDB)
        {
            if (!this.isDbOpen)
            {
                // The flag is set only after the engine call returns, so a throwing open leaves
                // the object closed.
                this.sdkEmbedded.OpenInProcess(embeddedDB, this.maxLocks, this.memPages, this.maxConnections);
                this.isDbOpen = true;
            }
        }

        /// <summary>
        /// Returns a connection that is already open and has already run its EnlistTransaction
        /// step.
        /// </summary>
        public ObbetecConnection CreateConnection(string connectionString)
        {
            if (!this.isDbOpen)
                throw new ServerException("Connection could not be created on a closed database.");
            ObbetecConnection obbetecConnection = new ObbetecConnection(connectionString);
            this.sdkEmbedded.Connect(obbetecConnection.sdkConnection);
            obbetecConnection.sdkConnection.state = ConnectionState.Open;
            obbetecConnection.sdkConnection.EnlistTransaction();
            return obbetecConnection;
        }

        public ObbetecConnection CreateConnection()
        {
            if (!this.isDbOpen)
                throw new ServerException("Connection could not be created on a closed database.");
            ObbetecConnection obbetecConnection = new ObbetecConnection();
            this.sdkEmbedded.Connect(obbetecConnection.sdkConnection);
            obbetecConnection.sdkConnection.state = ConnectionState.Open;
            obbetecConnection.sdkConnection.EnlistTransaction();
            return obbetecConnection;
        }

        public void Close()
        {
            // If the engine call throws, the flag stays set and the object still counts as open.
            this.sdkEmbedded.Close();
            this.isDbOpen = false;
        }

        public void Shutdown()
        {
            this.sdkEmbedded.Shutdown();
            this.isDbOpen = false;
        }

        /// <summary>
        /// Does for an existing connection what CreateConnection does for a new one.
        /// </summary>
        internal void Connect(ObbetecConnection connection)
        {
            if (!this.isDbOpen)
                throw new ServerException("Connection could not be created on a closed database.");
            this.sdkEmbedded.Connect(connection.sdkConnection);
            connection.sdkConnection.state = ConnectionState.Open;
            connection.sdkConnection.EnlistTransaction();
        }

        private void ThrowServerException(string msg)
        {
            throw new ServerException(msg);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
