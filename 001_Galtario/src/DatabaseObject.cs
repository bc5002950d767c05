/*
 * Holds one database object's schema and name, the display and delimited forms derived from them,
 * and an object kind parsed on demand. Every path that changes schema or name recomputes
 * friendlyName and delimitedName from the pair, using the server's DelimitedChar, so the three
 * stay in step: the two properties, SetNames, and the three qualified-name setters. ObjectType and
 * ObjectTypeKind keep each other consistent by resetting or rewriting the other.
 */
using System;

using Galtario.Data.DbModel;

using static TypeNameHelper;

class DatabaseObject
{
    /// <summary>
    /// Read on every name rebuild for its DelimitedChar, so it is assigned before SetNames runs.
    /// </summary>
    private readonly DatabaseServerInfo database;
    private string schema, name;
    private string friendlyName;
    private string delimitedName;
    private string objectType;
    /// <summary>
    /// Cache for the kind parsed from objectType; Unknown means not yet parsed or unrecognised, so
    /// the getter tries again.
    /// </summary>
    private DbObjectTypeKind objectTypeKind;
    public string code;

    private object tag;

    internal DatabaseServerInfo Database { get { return database; } }

    internal DatabaseObject(DatabaseServerInfo database)
    {
        this.database = database;
    }

    internal DatabaseObject(DatabaseServerInfo database, String schema, String name)
    {
        this.database = database;
        SetNames(schema, name);
    }

    public string Schema
    {
        get { return schema; }
        set
        {
            schema = value;
            friendlyName = JoinQualifiedName(schema, name);
            delimitedName = EscapeQualifiedName(schema, name, Database.DelimitedChar);
        }
    }

    public string Name
    {
        get { return name; }
        set
        {
            name = value;
            friendlyName = JoinQualifiedName(schema, name);
            delimitedName = EscapeQualifiedName(schema, name, Database.DelimitedChar);
        }
    }

    public virtual string ObjectType
    {
        get { return objectType; }
        set
        {
            objectType = value;
            // Clearing the cached kind makes the next ObjectTypeKind read parse the new text.
            objectTypeKind = DbObjectTypeKind.Unknown;
        }
    }

    internal virtual DbObjectTypeKind ObjectTypeKind
    {
        get
        {
            // Unrecognised text leaves the cache at Unknown, so such objects are parsed again on
            // each read.
            if (objectTypeKind == DbObjectTypeKind.Unknown)
                objectTypeKind = ParseObjectTypeKind(ObjectType);
            return objectTypeKind;
        }
        set
        {
            objectTypeKind = value;
            // Writes the member name in upper case, e.g. Table becomes "TABLE", which
            // ParseObjectTypeKind maps back to Table; Unknown sets the text to null.
            objectType = objectTypeKind == DbObjectTypeKind.Unknown ? null
                : objectTypeKind.ToString().ToUpperInvariant();
        }
    }

    internal static DbObjectTypeKind ParseObjectTypeKind(string s)
    {
        if (String.IsNullOrEmpty(s)) return DbObjectTypeKind.Unknown;

        DbObjectTypeKind res;
        // Enum member names match case-insensitively first; only text that is not a member name
        // falls through to the letter codes and catalog descriptions below.
        if (Enum.TryParse<DbObjectTypeKind>(s, true, out res)) return res;

        // Upper-casing makes the switch case-insensitive too, e.g. "base table" reaches "BASE
        // TABLE" and yields Table.
        switch (s.ToUpperInvariant())
        {
            case "F": return DbObjectTypeKind.Function;
            case "P": return DbObjectTypeKind.Procedure;
            case "T": return DbObjectTypeKind.Table;
            case "BASE TABLE": return DbObjectTypeKind.Table;
            case "UPDATEABLE VIEW": return DbObjectTypeKind.View;
            case "UPDATABLE VIEW": return DbObjectTypeKind.View;
            case "SYSTEM VIEW": return DbObjectTypeKind.View;
            case "TRIGGERED VIEW": return DbObjectTypeKind.View;
            case "V": return DbObjectTypeKind.View;
        }
        return DbObjectTypeKind.Unknown;
    }

    internal object Tag
    {
        get { return tag; }
        set { tag = value; }
    }

    public string FriendlyName
    {
        get { return friendlyName; }
        set
        {
            // The value is split and rebuilt rather than stored as given, so the stored forms take
            // the shape JoinQualifiedName and EscapeQualifiedName produce.
            SplitQualifiedName(value, out this.schema, out this.name);
            friendlyName = JoinQualifiedName(schema, name);
            delimitedName = EscapeQualifiedName(schema, name, Database.DelimitedChar);
        }
    }

    public string DelimitedName
    {
        get { return delimitedName; }
        set
        {
            SplitQualifiedName(value, out this.schema, out this.name);
            friendlyName = JoinQualifiedName(schema, name);
            delimitedName = EscapeQualifiedName(schema, name, Database.DelimitedChar);
        }
    }

    public string QueryObject
    {
        get
        {
            // Computed on each read, unlike the two cached forms.
            return QuoteIfNeeded(schema, name, Database.DelimitedChar);
        }
        set
        {
            SplitQualifiedName(value, out this.schema, out this.name);
            friendlyName = JoinQualifiedName(schema, name);
            delimitedName = EscapeQualifiedName(schema, name, Database.DelimitedChar);
        }
    }

    internal void SetNames(string schema, string name)
    {
        this.schema = schema;
        this.name = name;
        friendlyName = JoinQualifiedName(schema, name);
        delimitedName = EscapeQualifiedName(schema, name, Database.DelimitedChar);
    }

    internal bool Enriched { get; set; }

    public override string ToString()
    {
        return FriendlyName;
    }
}
