using System;
using System.Collections.Generic;

/// <summary>
/// Orders column schemas by ascending OrdinalPosition only; equal positions compare as equal, and
/// List.Sort gives no fixed order between them.
/// </summary>
internal class OrdinalPositionComparer : IComparer<ColumnSchema>
{
    public OrdinalPositionComparer() : base()
    {
    }
    /// <summary>
    /// Compares two columns by ordinal position and returns a value indicating whether one is less than, equal to, or greater than the other.
    /// </summary>
    /// <param name="x">The first column to compare.</param>
    /// <param name="y">The second column to compare.</param>
    /// <returns>Negative if x &lt; y, zero if x = y, positive if x &gt; y.</returns>
    int IComparer<ColumnSchema>.Compare(ColumnSchema x, ColumnSchema y)
    {
        int result = default;
        // Null entries are rejected rather than sorted first, so a list holding a null makes the
        // sort throw.
        if (x == null) throw new ArgumentNullException("x");
        if (y == null) throw new ArgumentNullException("y");
        result = x.OrdinalPosition.CompareTo(y.OrdinalPosition);
        return (result);
    }
}
