/*
 * Defines three merge-type codes, numbered 1 to 3.
 */
namespace Obbetec.Data.GarveDex
{
    public enum ObbetecMergeType { REVERT = 3, AUTO = 2, CUSTOM = 1 }
}
