/// <summary>
/// Holds one row describing a data type: a name, an int provider type code and eight string
/// attributes, copied from the constructor's arguments in field order.
/// </summary>
class DataTypesRecord
{
    public string typeName;
    public int providerDbType;
    public string dataType;
    public string columnSize;
    public string createFormat;
    public string isAutoIncrementable;
    /// <summary>
    /// Flags such as this one are stored as strings, not bools.
    /// </summary>
    public string isBestMatch;
    public string isFixedLength;
    public string isFixedPrecisionScale;
    public string isLong;

    public DataTypesRecord(string f1, int f2, string f3, string f4, string f5, string f6, string f7, string f8, string f9, string f10)
    {
        typeName = f1;
        providerDbType = f2;
        dataType = f3;
        columnSize = f4;
        createFormat = f5;
        isAutoIncrementable = f6;
        isBestMatch = f7;
        isFixedLength = f8;
        isFixedPrecisionScale = f9;
        isLong = f10;
    }

}
