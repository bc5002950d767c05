/*
 * Holds analysis state for one query. It records whether the query is a subquery or an aggregate,
 * which aliases it has seen, and the ordered list of scopes whose columns and projections are
 * collected.
 */
using System.Collections.Generic;

internal class QueryContext
{
    internal enum ClauseKind
    {
        Undefined = 0,
        Restriction,
        TopLegacy,
        ColumnItemList,
        FromClause,
        WhereClause,
        GroupClause,
        HavingClause,
        OrderClause,
        ForXmlClause,
        RowsetCombineClause,
    }

    internal enum StatementKind
    {
        Undefined = 0,
        Select,
        Declare,
        Set,
    }
    
    bool isSubquery;

    internal bool IsSubquery
    {
        get { return isSubquery; }
        set { isSubquery = value; }
    }

    bool isAggregate;

    internal bool IsAggregate
    {
        get { return isAggregate; }
        set { isAggregate = value; }
    }

    /// <summary>
    /// Case-insensitive, so adding T1 and then t1 keeps a single entry and lookups ignore case.
    /// </summary>
    private readonly HashSet<string> knownAliases = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    internal HashSet<string> KnownAliases { get { return knownAliases; } }

    /// <summary>
    /// The lists are created once and exposed directly, so callers add to them in place.
    /// </summary>
    private readonly List<QueryScope> scopes = new List<QueryScope>();
    internal List<QueryScope> Scopes { get { return scopes; } }
}
