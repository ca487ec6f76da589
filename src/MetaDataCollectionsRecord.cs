/// <summary>
/// Holds a collection name with two counts, copied from the constructor in order.
/// </summary>
class MetaDataCollectionsRecord
{
    public string collectionName;
    public int numberOfRestrictions;
    public int numberOfIdentifierParts;
    
    public MetaDataCollectionsRecord(string f1, int f2, int f3)
    {
        collectionName = f1;
        numberOfRestrictions = f2;
        numberOfIdentifierParts = f3;
    }
}
