/// <summary>
/// Holds two public int fields, high and low, which callers set directly.
/// </summary>
class LONG64
{
    public int high;
    public int low;

    public LONG64() { }
}
