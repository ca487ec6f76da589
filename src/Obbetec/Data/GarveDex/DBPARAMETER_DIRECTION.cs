namespace Obbetec.Data.GarveDex
{
    /* Description: -Native parameter direction; it takes the values of ParameterDirection.
     */
    public enum DBPARAMETER_DIRECTION { };
}
