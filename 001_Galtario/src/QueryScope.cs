/*
 * Groups the columns referenced and the projection items produced under a named scope, in lists
 * created once and filled by callers.
 */
using System.Collections.Generic;

internal class QueryScope
{
    string name;
    internal string Name
    {
        get { return name; }
        set { name = value; }
    }

    private readonly List<ColumnRef> columns = new List<ColumnRef>();
    internal List<ColumnRef> Columns { get { return columns; } }
    // new List<ColumnRef>() is never null

    private readonly List<ProjectionItem> projections = new List<ProjectionItem>();
    internal List<ProjectionItem> Projections { get { return projections; } }
    // new List<ProjectionItem>() is never null
}
