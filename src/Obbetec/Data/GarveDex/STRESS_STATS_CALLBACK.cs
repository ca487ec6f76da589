/*
 * Callback that receives two Int32 counts plus the caller's GCHandle user data.
 */
using System;
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    public delegate void STRESS_STATS_CALLBACK(Int32 exec_sec, Int32 error_sec, GCHandle userData);
}
