/*
 * Defines the mapping records that tie model elements to database columns and tables, relationship
 * end pairs, and type references. DataBinding is a Descriptor whose Operation property reads and
 * writes the base Owner. ColumnMapping and NavigationMapping each derive a display name from their
 * linked database field and fall back to their own Name. A NavigationMapping can hold
 * RelationshipEnds, each of which links two NavigationMappings through a relationship.
 * TypeReference carries primitive kind and size facets, and for collections it carries a nested
 * element TypeReference.
 */
using System.Collections.Generic;
using Galtario.Data.ODataModel;

internal class DataBinding : Descriptor
{
    private EntityType _Binding;
    private string _Label;
    private bool _IsVisible;

    internal DataBinding(EntityContainer container, SchemaElementKind kind)
        : base(container, kind)
    {
    }

    /// <summary>
    /// Operation and Owner share the same storage, so setting either one changes both; reading
    /// Operation throws InvalidCastException if Owner holds something other than a
    /// FunctionDefinition.
    /// </summary>
    internal FunctionDefinition Operation { get => (FunctionDefinition)Owner; set => Owner = value; }
    internal EntityType Binding { get => _Binding; set => _Binding = value; }
    internal string Label { get => _Label; set => _Label = value; }
    internal bool IsVisible { get => _IsVisible; set => _IsVisible = value; }
}

internal class ColumnMapping : ModelElement
{
    private string _MappedName;
    private bool _IsKey;
    private string _Alias3;
    private ColumnSchema _DatabaseField;
    internal string MappedName { get => _MappedName; set => _MappedName = value; }
    internal bool IsKey { get => _IsKey; set => _IsKey = value; }
    internal string Alias3 { get => _Alias3; set => _Alias3 = value; }
    internal ColumnSchema DatabaseField { get => _DatabaseField; set => _DatabaseField = value; }
    /// <summary>
    /// Uses the database column's name if there is one; when DatabaseField or its Name is null, it
    /// falls back to the element's own Name, so an unmapped column named "Total" reports "Total".
    /// </summary>
    internal string ColumnName => DatabaseField?.Name ?? Name;
}

internal class NavigationMapping : ModelElement
{
    private bool _IsKey;
    private bool _IsCollection;
    private string _Role;
    private string _Target;
    private bool _IsNavigable;
    private List<RelationshipEnds> _Ends;
    private SchemaElement _Owner3;
    private Descriptor _Scope;
    private bool _IsRequired;
    private bool _IsCached;
    private NavigationMapping _Inverse;
    private Column _DatabaseField;
    internal bool IsKey { get => _IsKey; set => _IsKey = value; }
    internal bool IsCollection { get => _IsCollection; set => _IsCollection = value; }
    internal string Role { get => _Role; set => _Role = value; }
    internal string Target { get => _Target; set => _Target = value; }
    internal bool IsNavigable { get => _IsNavigable; set => _IsNavigable = value; }
    /// <summary>
    /// The lifted comparison gives false when the list was never created, so checking HasEnds does
    /// not allocate the list the way reading Ends does.
    /// </summary>
    internal bool HasEnds => _Ends?.Count > 0;
    internal List<RelationshipEnds> Ends
    {
        get
        {
            // Creates the list lazily on first read, and callers add ends directly through the
            // returned list.
            if (_Ends == null) _Ends = new List<RelationshipEnds>();
            return _Ends;
        }
    }
    internal SchemaElement Owner3 { get => _Owner3; set => _Owner3 = value; }
    internal Descriptor Scope { get => _Scope; set => _Scope = value; }
    internal bool IsRequired { get => _IsRequired; set => _IsRequired = value; }
    internal bool IsCached { get => _IsCached; set => _IsCached = value; }
    internal NavigationMapping Inverse { get => _Inverse; set => _Inverse = value; }
    internal Column DatabaseField { get => _DatabaseField; set => _DatabaseField = value; }
    /// <summary>
    /// Same fallback as ColumnName, but through a Column: the column's Name if present, else this
    /// element's Name.
    /// </summary>
    internal string TableName => DatabaseField?.Name ?? Name;
}

internal class RelationshipEnds
{
    private ComplexTypeNavigation _Relationship;
    private NavigationMapping _Source;
    private NavigationMapping _Target;

    internal ComplexTypeNavigation Relationship { get => _Relationship; set => _Relationship = value; }
    internal NavigationMapping Source { get => _Source; set => _Source = value; }
    internal NavigationMapping Target { get => _Target; set => _Target = value; }
}

internal class TypeReference
{
    private SchemaElementKind _Kind;
    private EdmPrimitiveTypeKind _PrimitiveKind;
    private bool _IsNullable;
    private bool _IsUnicode;
    private bool _IsFixedLength;
    private int? _MaxLength;
    private int? _Precision;
    private long? _MaxBytes;
    private SchemaElement _Element;
    private TypeReference _ElementType;
    private string _DisplayName;
    internal SchemaElementKind Kind
    {
        get => _Kind;
        set
        {
            _Kind = value;
            // Each assignment of Collection replaces ElementType with a new empty TypeReference
            // and discards any element type already set; other kinds leave ElementType untouched,
            // so set Kind before filling in ElementType.
            if (value == SchemaElementKind.Collection) ElementType = new TypeReference();
        }
    }

    internal EdmPrimitiveTypeKind PrimitiveKind { get => _PrimitiveKind; set => _PrimitiveKind = value; }

    internal bool IsNullable { get => _IsNullable; set => _IsNullable = value; }

    internal bool IsUnicode { get => _IsUnicode; set => _IsUnicode = value; }

    internal bool IsFixedLength { get => _IsFixedLength; set => _IsFixedLength = value; }

    internal int? MaxLength { get => _MaxLength; set => _MaxLength = value; }

    internal int? Precision { get => _Precision; set => _Precision = value; }

    internal long? MaxBytes { get => _MaxBytes; set => _MaxBytes = value; }

    internal SchemaElement Element { get => _Element; set => _Element = value; }

    internal TypeReference ElementType { get => _ElementType; set => _ElementType = value; }

    internal string DisplayName { get => _DisplayName; set => _DisplayName = value; }

    public override string ToString()
    {
        // Returns DisplayName as is, so the text is null until it has been assigned.
        return DisplayName;
    }
}
