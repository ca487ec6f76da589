namespace Obbetec.Data.GarveDex
{
    /* Description: -Native column and parameter type; it takes the values of ObbetecDbType.
     */
    public enum DATA_TYPE { };
}
