/*
 * Orders columns by UserFriendlyRank, highest first, and breaks ties by ascending OrdinalPosition.
 */
using System;
using System.Collections.Generic;

internal class TypeRankComparer : IComparer<Column>
{
    int IComparer<Column>.Compare(Column x, Column y)
    {
        if (x == null) throw new ArgumentNullException("x");
        if (y == null) throw new ArgumentNullException("y");

        // Negating reverses the order, so rank 5 sorts before rank 2.
        var r = x.UserFriendlyRank.CompareTo(y.UserFriendlyRank) * -1;

        return r != 0 ? r : x.OrdinalPosition.CompareTo(y.OrdinalPosition);
    }
}
