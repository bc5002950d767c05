/*
 * Holds an indexed sequence of range lists, which can be pre-sized with null slots to be filled by
 * index.
 */
using System.Collections.Generic;

class RangeGroups : List<RangeList>
{
    public RangeGroups()
    { }

    internal RangeGroups(int length)
    {
        this.AddEmptySlots(length);
    }

    internal void AddEmptySlots(int length)
    {
        int i;
        // Clearing first makes the call replace the contents; a length of zero or less leaves the
        // list empty.
        Clear();
        for (i = 0; i <= length - 1; i++)
            Add(null);
    }

    public new RangeList this[int i]
    {
        get { return base[i]; }
        set { base[i] = value; }
    }

    public void IncludeList(ref RangeList list)
    {
        Add(list);
    }
}
