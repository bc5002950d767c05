/*
 * Orders database objects by schema, then name, ignoring case ordinally; a null object throws.
 */
using System;
using System.Collections.Generic;
using PluralizeService.Core;

class ObjectNameComparer : IComparer<DatabaseObject>
{
    int IComparer<DatabaseObject>.Compare(DatabaseObject x, DatabaseObject y)
    {
        if (x == null) throw new ArgumentNullException("x");
        if (y == null) throw new ArgumentNullException("y");

        int result;

        // A null schema sorts before any non-null one.
        result = String.Compare(x.Schema, y.Schema, StringComparison.OrdinalIgnoreCase);
        if (result != 0)
            return result;

        result = String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);

        return result;
    }
}
