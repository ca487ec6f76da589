namespace Obbetec.Data.GarveDex
{
    /* Description: -Native connection language; it takes the values of ConnectionLanguage.
     */
    public enum CONNECTION_LANG { };
}
