using System;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Reports transfer progress as the bytes sent so far and the total byte count.
    /// </summary>
    delegate void BULK_TRANSFER_CALLBACK(Int32 nBytes, Int32 nTotalBytes);
}
