using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

[DebuggerDisplay("{Name}")]
internal class TableMetadata
{
    private string schema = default;
    /// <summary>
    /// Gets or sets the schema name.
    /// </summary>
    public string Schema
    {
        get { return (schema); }
        set { schema = value; }
    }
    private string name = default;
    /// <summary>
    /// Gets or sets key name.
    /// </summary>
    public string Name
    {
        get { return (name); }
        set { name = value; }
    }
    private KeyConstraintKind type = default;
    /// <summary>
    /// Gets or sets key type.
    /// </summary>
    public KeyConstraintKind Type
    {
        get { return (type); }
        set { type = value; }
    }
    private DbObject table = default;
    /// <summary>
    /// Gets or sets base table for this key.
    /// </summary>
    public DbObject Table
    {
        get { return (table); }
        set { table = value; }
    }
    private DbObject referentialTable = default;
    /// <summary>
    /// Gets or sets reference table for this key.
    /// </summary>
    public DbObject ReferentialTable
    {
        get { return (referentialTable); }
        set { referentialTable = value; }
    }
    /// <summary>
    /// Gets the number of columns participatting in the key.
    /// </summary>
    public int ColumnCount
    {
        get { return (keyColumns.Count); }
    }
    private bool sorted = default;
    /// <summary>
    /// Gets columns participatting in the key.
    /// </summary>
    public IList<Column> Columns
    {
        get
        {
            List<Column> result = default;
            // The sort is done once and then remembered; AddColumn never resets the flag, so
            // columns added after the first read are not re-sorted.
            if (!sorted)
            {
                // Columns are ordered by their position in the key, not in the table; for example
                // entries added with key ordinals 2 and 1 come back ordinal 1 first.
                keyColumns.Sort(OrdinalPositionComparer);
                sorted = true;
            }
            result = new List<Column>();
            foreach (ColumnEntry target in keyColumns)
                result.Add(target.column);
            // A fresh read-only copy is built on every call, so callers cannot change the key's
            // column order.
            return (new System.Collections.ObjectModel.ReadOnlyCollection<Column>(result));
        }
    }
    /// <summary>
    /// Gets the columns referring to referenced table.
    /// </summary>
    public IList<Column> ReferentialColumns
    {
        get
        {
            // Only foreign keys have referenced columns; every other kind gives null rather than
            // an empty list.
            if (Type != KeyConstraintKind.ForeignKey) return (null);
            if (!sorted)
            {
                keyColumns.Sort(OrdinalPositionComparer);
                sorted = true;
            }
            List<Column> result = new List<Column>();
            // Reads the same sorted entries as Columns, so each position pairs a key column with
            // the referenced column at that position.
            foreach (ColumnEntry target in keyColumns)
                result.Add(target.referentialColumn);
            return (new System.Collections.ObjectModel.ReadOnlyCollection<Column>(result));
        }
    }
    /// <summary>
    /// Add a key column.
    /// </summary>
    /// <param name="columnName">Column name</param>
    /// <param name="keyColumnOrdinal">Ordinal Position in key</param>
    /// <param name="columnOrdinal">Ordinal Position in base table</param>
    /// <param name="referentialColumnName">Column name of another table for reference</param>
    public void AddColumn(String columnName, Int32 keyColumnOrdinal, Int32 columnOrdinal, String referentialColumnName)
    {
        Column column = default;
        Column referentialColumn = null;
        // A column that the base table cannot resolve is skipped with no error, so ColumnCount may
        // be less than the number of calls.
        if (!Table.TryGetColumn(columnName, out column)) return;
        if (!String.IsNullOrEmpty(referentialColumnName))
        {
            // A given referenced name must resolve too, or the whole column is skipped; an empty
            // or null name leaves the referenced column null.
            if (!ReferentialTable.TryGetColumn(referentialColumnName, out referentialColumn)) return;
        }
        if (Type == KeyConstraintKind.PrimaryKey)
        {
            // Primary key membership makes the column non-nullable in this model, whatever the
            // table reported.
            column.IsPrimaryKey = true;
            column.IsNullable = false;
        }
        keyColumns.Add(new ColumnEntry()
        {
            column = (column),
            ordinalPosition = (keyColumnOrdinal),
            referentialOrdinalPosition = (columnOrdinal),
            referentialColumn = (referentialColumn),
        });
    }
    /// <summary>
    /// Gets the comparer that compares ordinal position.
    /// </summary>
    private static ColumnOrdinalComparer OrdinalPositionComparer
    {
        get
        {
            // Created lazily and shared by all instances; it keeps no state, so sharing it is
            // harmless.
            if (ordinalPositionComparer == null)
                ordinalPositionComparer = new ColumnOrdinalComparer();
            return (ordinalPositionComparer);
        }
    }
    private static ColumnOrdinalComparer ordinalPositionComparer = default;
    private readonly List<ColumnEntry> keyColumns = new List<ColumnEntry>();
    private class ColumnEntry
    {
        internal Column column = default;
        internal Column referentialColumn = default;
        internal Int32 ordinalPosition = default;
        internal Int32 referentialOrdinalPosition = default;
    }
    /// <summary>
    /// Defines a ordinal position comparer.
    /// </summary>
    private class ColumnOrdinalComparer : IComparer<ColumnEntry>
    {
        /// <summary>
        /// Compares both objects.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        int IComparer<ColumnEntry>.Compare(ColumnEntry x, ColumnEntry y)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (y == null) throw new ArgumentNullException("y");
            // Only the key ordinal is compared; columnOrdinal, stored as
            // referentialOrdinalPosition, plays no part in the order.
            return (x.ordinalPosition.CompareTo(y.ordinalPosition));
        }
    }
}
