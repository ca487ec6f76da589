using System;

namespace Obbetec.Data.GarveDex
{
    /// <summary>
    /// Reports transfer progress as the bytes sent so far and the total byte count, both passed
    /// by reference.
    /// </summary>
    delegate void BULK_TRANSFER_CALLBACK(ref Int32 nBytes, ref Int32 nTotalBytes);
}
