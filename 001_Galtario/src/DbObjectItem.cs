/*
 * Holds one entry that either carries a loaded DbObject or only a Schema and Name pair.
 * ClearDbObject drops the object, after which DbObjectComparer and ToString read Schema and Name
 * instead. Category maps OrdinalPosition to a workbook section.
 */
using System;

internal class DbObjectItem
{
    /// <summary>
    /// Remove the resource to make it unloaded.
    /// </summary>
    internal void ClearDbObject()
    {
        // The item stays in its collection after this; only the loaded object is released.
        DbObject = null;
    }
    private DbObject dbObject = default;
    /// <summary>
    /// Gets or sets the database object.
    /// </summary>
    internal DbObject DbObject
    {
        get { return (dbObject); }
        set { dbObject = value; }
    }
    private string schema = default;
    internal string Schema
    {
        get { return (schema); }
        set { schema = value; }
    }
    private string name = default;
    internal string Name
    {
        get { return (name); }
        set { name = value; }
    }
    private int ordinalPosition = default;
    internal int OrdinalPosition
    {
        get { return (ordinalPosition); }
        set { ordinalPosition = value; }
    }
    internal WorkbookSection Category
    {
        get
        {
            // Recomputed on every read. For example, 22, 23, 32, 52 and 53 all give Handlers, and
            // any unlisted value such as 0 gives Unknonwn.
            switch (OrdinalPosition)
            {
                case 21: case 51: return WorkbookSection.QueryLists;
                case 22: case 23: case 32: case 52: case 53: return WorkbookSection.Handlers;
                case 24: case 25: case 85: return WorkbookSection.Translations;
                case 26: return WorkbookSection.Formats;
                case 27: return WorkbookSection.FormatUpdates;
                case 81: return WorkbookSection.Objects;
                case 88: return WorkbookSection.Workbooks;
                default: return WorkbookSection.Unknonwn;
            }
        }
    }
    /// <summary>
    /// Get Name String for human-readable
    /// </summary>
    /// <returns>Name String</returns>
    public override String ToString()
    {
        // A cleared item falls back to Schema and Name here, so both should stay set for unloaded
        // items.
        if (DbObject != null) return DbObject.FriendlyName;
        else return TypeNameHelper.JoinQualifiedName(Schema, Name);
    }
}
