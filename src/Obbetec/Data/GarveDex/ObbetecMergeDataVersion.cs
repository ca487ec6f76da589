/*
 * Defines three row-version codes, numbered 0 to 2.
 */
namespace Obbetec.Data.GarveDex
{
    public enum ObbetecMergeDataVersion { NEW_PUB_ROW = 2, NEW_SUB_ROW = 1, OLD_SUB_ROW = 0 }
}
