using System;
using System.Collections.Generic;

/// <summary>
/// Orders items by schema, then by name, both ordinal and case-insensitive, so "dbo.Orders" and
/// "DBO.orders" compare equal.
/// </summary>
internal class DbObjectComparer : IComparer<DbObjectItem>
{
    public DbObjectComparer() : base()
    {
    }
    /// <summary>
    /// Compares two DbObjects and returns a value indicating whether one is less than, equal to, or greater than the other.
    /// </summary>
    /// <param name="x">The first DbObject to compare.</param>
    /// <param name="y">The second DbObject to compare.</param>
    /// <returns>Negative if x &lt; y, zero if x = y, positive if x &gt; y.</returns>
    int IComparer<DbObjectItem>.Compare(DbObjectItem x, DbObjectItem y)
    {
        int result = default;
        string xSchema = null;
        string ySchema = null;
        string xName = null;
        string yName = null;
        if (x == null) throw new ArgumentNullException("x");
        if (y == null) throw new ArgumentNullException("y");
        if (x != null)
        {
            // A loaded DbObject wins over the item's own Schema and Name, so an item sorts the
            // same before and after ClearDbObject only if both agree.
            xSchema = (x.DbObject is null) ? x.Schema : x.DbObject.Schema;
            ySchema = (y.DbObject is null) ? y.Schema : y.DbObject.Schema;
            result = String.Compare(xSchema, ySchema, StringComparison.OrdinalIgnoreCase);
            // Name is compared only to break a tie on schema.
            if (result == 0)
            {
                xName = (x.DbObject is null) ? x.Name : x.DbObject.Name;
                yName = (y.DbObject is null) ? y.Name : y.DbObject.Name;
                result = String.Compare(xName, yName, StringComparison.OrdinalIgnoreCase);
            }
        }
        return (result);
    }
}
