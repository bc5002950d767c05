/*
 * A list of integer ranges that answers whether any range covers a value.
 */
using System.Collections.Generic;

class RangeList : List<ValueRange>
{
    public new ValueRange this[int i]
    {
        get { return base[i]; }
        set { base[i] = value; }
    }

    public void IncludeRange(ref ValueRange range)
    {
        Add(range);
    }

    public bool ContainsValue(int i)
    {
        ValueRange r;
        bool found = false;
        // The loop stops at the first matching range. Both bounds are inclusive, so a range from 3
        // to 5 contains 3, 4 and 5.
        for (int j = 0; j < Count & !found; j++)
        {
            r = base[j];
            found = i >= r.Low & i <= r.High;
        }
        return found;
    }
}
