/*
 * Holds DbObjects keyed by FriendlyName, records each distinct schema name, and returns read-only
 * lists filtered by object kind or by schema. It also orders procedure parameters by ordinal
 * position and decides from a parameter's mode text whether it counts as input. WriteDebugNames
 * prints object names only in DEBUG builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Galtario.Data.DbModel;

class ObjectCatalog : ObjectCollection<DbObject>
{
    /// <summary>
    /// Sorted and case-insensitive, so "dbo" and "DBO" are recorded once.
    /// </summary>
    internal SortedSet<string> Schemas { get; } = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

    internal ObjectCatalog() : base(new ObjectNameComparer())
    {
    }

    internal void Add(DbObject dbObject)
    {
        // Objects with a null or empty schema are still stored but add nothing to Schemas.
        if (!string.IsNullOrEmpty(dbObject.Schema))
        {
            Schemas.Add(dbObject.Schema);
        }
        Add(dbObject.FriendlyName, dbObject);
    }

    internal IList<DbObject> Tables => FilterByKind(DbObjectTypeKind.Table);
    internal IList<DbObject> Views => FilterByKind(DbObjectTypeKind.View);
    /// <summary>
    /// Matches both procedures and functions because FilterByKind keeps any object sharing at least
    /// one flag with the mask.
    /// </summary>
    internal IList<DbObject> Procedures => FilterByKind(DbObjectTypeKind.Procedure | DbObjectTypeKind.Function);

    internal IList<DbObject> FilterByKind(DbObjectTypeKind kind)
    {
        var list = new List<DbObject>();
        foreach (var obj in Objects)
        {
            // Any overlapping bit counts, so a combined mask such as Procedure | Function selects
            // objects of either kind.
            if ((obj.ObjectTypeKind & kind) > 0)
            {
                list.Add(obj);
            }
        }
        // Each call builds a fresh list, and the wrapper stops callers from changing it.
        return new System.Collections.ObjectModel.ReadOnlyCollection<DbObject>(list);
    }

    internal IList<DbObject> FilterBySchema(string schema)
    {
        var list = new List<DbObject>();
        foreach (var obj in Objects)
        {
            // Objects must also have IsInQueryList set; a null schema matches objects whose Schema
            // is null.
            if (string.Equals(schema, obj.Schema, StringComparison.OrdinalIgnoreCase) && obj.IsInQueryList)
            {
                list.Add(obj);
            }
        }
        return new System.Collections.ObjectModel.ReadOnlyCollection<DbObject>(list);
    }

    /// <summary>
    /// Calls are removed by the compiler unless DEBUG is defined.
    /// </summary>
    [Conditional("DEBUG")]
    internal void WriteDebugNames(bool showQueryListObjectsOnly = false, string schema = null)
    {
        var sb = new StringBuilder();
        foreach (var obj in Objects)
        {
            // When schema is given, an object is printed only if its FriendlyName occurs within
            // the schema string.
            if (!string.IsNullOrEmpty(schema) && schema.IndexOf(obj.FriendlyName, StringComparison.Ordinal) < 0)
            {
                continue;
            }
            sb.AppendLine(obj.FriendlyName);
        }
        Console.WriteLine(sb.ToString());
    }
}

class ParameterOrdinalComparer : IComparer<ProcedureParameter>
{
    /// <summary>
    /// Throws on null instead of ordering nulls first, so lists being sorted must not contain
    /// nulls.
    /// </summary>
    int IComparer<ProcedureParameter>.Compare(ProcedureParameter x, ProcedureParameter y)
    {
        if (x == null)
        {
            throw new ArgumentNullException(nameof(x));
        }
        if (y == null)
        {
            throw new ArgumentNullException(nameof(y));
        }
        return x.OrdinalPosition.CompareTo(y.OrdinalPosition);
    }
}

[DebuggerDisplay("{Name}")]
class ProcedureParameter : ColumnSchema
{
    private Column ColumnInfo { get; set; }
    private string Mode { get; set; }


    internal ProcedureParameter(DbObject dbObject) : base(dbObject)
    {
    }

    public Column UnderlyingColumn { get => ColumnInfo; set => ColumnInfo = value; }
    public string ParameterMode { get => Mode; set => Mode = value; }

    public bool IsInputParameter
    {
        get
        {
            // Traced: null or "INOUT" gives true, "OUT" gives false, and a mode containing neither
            // word gives true.
            if (ParameterMode != null)
            {
                if (ParameterMode.IndexOf("IN", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return ParameterMode.IndexOf("OUT", StringComparison.OrdinalIgnoreCase) < 0;
                }
            }
            return true;

        }
    }

    public string DefaultValue { get; set; }
}
