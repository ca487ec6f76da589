/*
 * Keeps an ObbetecCommand reachable through a normal GCHandle until that handle is freed.
 */
using System.Runtime.InteropServices;

namespace Obbetec.Data.GarveDex
{
    class ConnectionWrapper
    {
        public GCHandle command; 
        public ConnectionWrapper(ObbetecCommand _command)
        {
            this.command = GCHandle.Alloc(_command);
        }
    }
}
