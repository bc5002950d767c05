/// <summary>
/// An integer interval whose public Low and High fields stay mutable.
/// </summary>
class ValueRange
{
    public int Low;
    public int High;
    public ValueRange(int low, int high)
    {
        this.Low = low;
        this.High = high;
    }
}
