/*
 * Callback that receives a connection IntPtr plus the caller's GCHandle user data.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    public delegate void CONNECTION_STATE_CALLBACK(IntPtr conn, GCHandle userData);
}
