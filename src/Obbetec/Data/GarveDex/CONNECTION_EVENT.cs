namespace Obbetec.Data.GarveDex
{
    /* Description: -Native connection event that a state callback is set for.
     */
    public enum CONNECTION_EVENT { };
}
