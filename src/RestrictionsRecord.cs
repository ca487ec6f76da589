/// <summary>
/// Holds one row of restriction data as five strings, which the constructor copies in field order.
/// </summary>
class RestrictionsRecord
{
    public string collectionName;
    public string restrictionName;
    public string parameterName;
    public string restrictionDefault;
    /// <summary>
    /// The number is stored as a string, not an int.
    /// </summary>
    public string restrictionNumber;

    public RestrictionsRecord(string f1, string f2, string f3, string f4, string f5)
    {
        collectionName = f1;
        restrictionName = f2;
        parameterName = f3;
        restrictionDefault = f4;
        restrictionNumber = f5;
    }

}
