/*
 * Describes one item of a select list. It records the raw name and alias, the column it maps to,
 * the candidate column names and matched columns, and wildcard and expression flags. Name and
 * ResolvedColumns derive display and lineage results from these fields. ToString formats the item
 * for display.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

[DebuggerDisplay("{FriendlyName} {FriendlyAlias}")]
internal class ProjectionItem
{
    /// <summary>
    /// Created lazily by ColumnNames, so a null field means no name was ever requested or added.
    /// </summary>
    HashSet<string> columnNames;

    internal ISet<string> ColumnNames
    {
        get
        {
            if (columnNames == null)
                columnNames = new HashSet<string>();
            return columnNames; // never null
        }
    }

    List<ColumnRef> columns;

    internal List<ColumnRef> Columns
    {
        get
        {
            if (columns == null)
                columns = new List<ColumnRef>();
            return columns; // never null
        }
    }

    internal bool HasColumns
    {
        // Reads the field instead of Columns so that asking does not allocate an empty list.
        get { return columns == null ? false : columns.Count > 0; }
    }
            
    string name;
    internal string Name
    {
        // Falls back from an explicit name to the raw alias, then the raw name, then a
        // placeholder, skipping null or empty values.
        get
        {
            if (!string.IsNullOrEmpty(name))
                return name;
            if (!string.IsNullOrEmpty(RawAlias))
                return RawAlias;
            if (!string.IsNullOrEmpty(RawName))
                return RawName;
            return "<Unknown>";
        }
        set { name = value; }
    }

    internal IList<ColumnRef> ResolvedColumns
    {
        // Each call re-derives the resolved columns from RawName, ColumnNames, Columns and Column;
        // an empty result means nothing or nothing unambiguous resolved.
        get
        {
            if (string.IsNullOrEmpty(RawName))
                return new List<ColumnRef>();
            // With no candidate names the item's own list instance is returned, not a copy.
            if (columnNames == null || columnNames.Count == 0)
                return columns == null ? new List<ColumnRef>() : columns;
            // Two or more candidate names are ambiguous and resolve to nothing.
            if (columnNames.Count > 1)
                return new List<ColumnRef>();
            // A single name with no matched columns falls back to Column, which may itself be
            // null.
            if (columns == null || columns.Count == 0)
                return new ColumnRef[] { Column };
            // One matched column counts only if its QualifiedName is exactly the single candidate
            // name. For example, a column with table t and column c matches the candidate "t.c".
            if (columns.Count <= 1 && ColumnNames.Contains(columns[0].QualifiedName))
                return columns;
            return new List<ColumnRef>();
        }
    }

    ColumnRef column;

    internal ColumnRef Column
    {
        get { return column; }
        set { column = value; }
    }

    bool isWildcard;

    internal bool IsWildcard
    {
        get { return isWildcard; }
        set { isWildcard = value; }
    }

    bool isExpression;

    internal bool IsExpression
    {
        get { return isExpression; }
        set { isExpression = value; }
    }

    string definition;

    internal string Definition
    {
        get { return definition; }
        set { definition = value; }
    }

    string owner;

    internal string Owner
    {
        get { return owner; }
        set { owner = value; }
    }

    string rawName;

    internal string RawName
    {
        get { return rawName; }
        set { rawName = value; }
    }

    string rawAlias;

    internal string RawAlias
    {
        get { return rawAlias; }
        set { rawAlias = value; }
    }

    string prefix;

    internal string Prefix
    {
        get { return prefix; }
        set { prefix = value; }
    }

    string suffix;

    internal string Suffix
    {
        get { return suffix; }
        set { suffix = value; }
    }

    internal string FriendlyName
    {
        get { return TypeNameUnescaper.Unescape(RawName); }
    }

    internal string FriendlyAlias
    {
        get { return TypeNameUnescaper.Unescape(RawAlias); }
    }

    public override string ToString()
    {
        // Without a column, "*" is printed bare and anything else is marked calculated, followed
        // by the alias if present or else the name.
        if (Column == null)
            return (RawName == "*" ? "*" : "<calculated> ") + (string.IsNullOrEmpty(RawAlias) ? FriendlyName : FriendlyAlias);
        if (!string.IsNullOrEmpty(Column.Alias))
            return Column.Alias;
        // The AS part appears only when the alias differs from the name ignoring case, so name Id
        // with alias ID prints no AS.
        return Column.QualifiedName + "." + FriendlyName + ((!string.IsNullOrEmpty(RawAlias) && !string.Equals(FriendlyName, FriendlyAlias, StringComparison.OrdinalIgnoreCase))
            ? (" AS " + FriendlyAlias) : "");
    }
}
