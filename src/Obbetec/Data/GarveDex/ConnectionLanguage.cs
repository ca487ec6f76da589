namespace Obbetec.Data.GarveDex
{
    /* Description: -Desirably connection language - SQL or DQL
     */
    public enum ConnectionLanguage { DQL = 0, SQL = 1 };
}
