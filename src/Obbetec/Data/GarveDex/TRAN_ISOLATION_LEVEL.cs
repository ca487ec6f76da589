namespace Obbetec.Data.GarveDex
{
    /* Description: -Native transaction isolation level.
     */
    public enum TRAN_ISOLATION_LEVEL { READ_COMMITTED = 0, REPEATEBLE_READS = 1, SERIALIZEBLE = 2 };
}
