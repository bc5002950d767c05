/// <summary>
/// Describes one column reference by optional schema, table, column and alias, with a flag for
/// calculated columns; it builds a display name from the table and column and adds the alias to it
/// for output.
/// </summary>
internal class ColumnRef
{
    string schema;
    internal string Schema
    {
        get { return schema; }
        set { schema = value; }
    }

    string table;
    internal string Table
    {
        get { return table; }
        set { table = value; }
    }

    string column;
    internal string Column
    {
        get { return column; }
        set { column = value; }
    }

    string alias;
    internal string Alias
    {
        get { return alias; }
        set { alias = value; }
    }

    bool isCalculated;
    internal bool IsCalculated
    {
        get { return isCalculated; }
        set { isCalculated = value; }
    }

    internal string QualifiedName
    {
        // Concatenating null with a string gives the string, so an empty Table yields only the
        // unescaped Column with no dot, and both empty yields "".
        get { return (string.IsNullOrEmpty(Table) ? null : TypeNameUnescaper.Unescape(Table) + ".") + (string.IsNullOrEmpty(Column) ? null : TypeNameUnescaper.Unescape(Column)); }
    }

    public override string ToString()
    {
        // The alias follows the qualified name after one space; without an alias only the
        // qualified name is returned.
        return QualifiedName + (string.IsNullOrEmpty(Alias) ? "" : " " + Alias);
    }
}
