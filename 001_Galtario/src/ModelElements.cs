/*
 * Builds an in-memory schema model: containers, entity types, derived types, enums, documentation,
 * ordered elements and function definitions. Most collections pair a list that keeps insertion
 * order with a dictionary for lookup by name, and the Add methods fill both. Lists are exposed as
 * read-only wrappers over the live list, so later additions stay visible to callers holding the
 * wrapper. Derived types keep parent and child links in step through the ParentType setter.
 * SortOrderComparer orders elements by a storage-size score worked out from their facets.
 */
using System;
using System.Collections.Generic;
using Galtario.Data.ODataModel;

/// <summary> A container of schema members </summary>
internal class EntityContainer : SchemaElement
{
    bool _lazyLoadingEnabled;
    bool _isDefault;
    bool _frozen;
    string _namespace;
    ObjectCatalog _objects;
    /// <summary>
    /// Filled only by AddMember. The list keeps every member in the order added, including members
    /// whose names repeat.
    /// </summary>
    readonly List<Descriptor> _members = new List<Descriptor>();
    /// <summary>
    /// Keys ignore case, so "Order" and "order" are one key. Unlike the entity property and
    /// function parameter dictionaries, which use the default case-sensitive comparer.
    /// </summary>
    readonly Dictionary<string, Descriptor> _memberDictionary = new Dictionary<string, Descriptor>(StringComparer.OrdinalIgnoreCase);

    internal EntityContainer(SchemaContainer x) : base(x, SchemaElementKind.EntityContainer)
    {
    }
    internal bool IsLazyLoadingEnabled
    {
        get
        {
            return _lazyLoadingEnabled;
        }
        set
        {
            _lazyLoadingEnabled = value;
        }
    }
    internal bool IsDefault
    {
        get
        {
            return _isDefault;
        }
        set
        {
            _isDefault = value;
        }
    }
    internal bool IsFrozen
    {
        get
        {
            return _frozen;
        }
        set
        {
            _frozen = value;
        }
    }
    internal IList<Descriptor> Members
    {
        get
        {
            // Wraps the live list rather than a snapshot. Members added later show through, but
            // callers cannot add or remove through the wrapper.
            return new System.Collections.ObjectModel.ReadOnlyCollection<Descriptor>(_members)
            ;
        }
    }
    internal void AddMember(Descriptor x)
    {
        // The list is updated first, so a null Name leaves the member in the list while the
        // dictionary indexer throws.
        _members.Add(x);
        // A repeated name overwrites the key, so both members stay in Members but lookups return
        // the later one. The key is the name at the time of adding, so renaming a member
        // afterwards does not move its key.
        _memberDictionary[x.Name] = x;
    }
    internal bool TryGetMember(string x, out Descriptor y)
    {
        return _memberDictionary.TryGetValue(x, out y);
    }
    /// <summary>
    /// Returns false with y null both when the name is absent and when the member found is not an
    /// EntityType.
    /// </summary>
    internal bool TryGetEntityType(string x, out EntityType y)
    {
        y = null;
        Descriptor z;
        if (!_memberDictionary.TryGetValue(x, out z))
        {
            return false;
        }
        y = z as EntityType;
        return y != null;
    }
    /// <summary>
    /// Same lookup as TryGetEntityType, but succeeds only when the stored member is a DataBinding.
    /// </summary>
    internal bool TryGetAssociation(string x, out DataBinding y)
    {
        y = null;
        Descriptor z;
        if (!_memberDictionary.TryGetValue(x, out z))
        {
            return false;
        }
        y = z as DataBinding;
        return y != null;
    }
    /// <summary>
    /// Gives the member an XML-encoded name from the given name that no existing member already
    /// uses, case-insensitively. The name is set on the member before the check, so it must not
    /// already be in the dictionary or it would collide with itself. For example, if "Order" and
    /// "Order1" are taken, the member becomes "Order2".
    /// </summary>
    internal void AssignUniqueName(Descriptor member, string name)
    {
        // EncodeName escapes characters that are not valid in an XML name, so the stored name may
        // differ from the one passed in.
        member.Name = System.Xml.XmlConvert.EncodeName(name);
        var tempName = member.Name;
        int tempCount = 0;
        while (_memberDictionary.ContainsKey(member.Name))
        {
            tempCount++;
            // The suffix is always appended to the encoded base, so the tries go Order1, Order2
            // and not Order12. Only the dictionary is checked, so the caller must still call
            // AddMember to reserve the chosen name.
            member.Name = tempName + tempCount.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    internal string Namespace
    {
        get
        {
            return _namespace;
        }
        set
        {
            _namespace = value;
        }
    }
    internal ObjectCatalog Objects
    {
        get
        {
            return _objects;
        }
        set
        {
            _objects = value;
        }
    }
}

/// <summary>  A data entity Element   </summary>
internal class EntityType : Descriptor
{
    bool _hasKey;
    bool _open;
    bool _sealed;
    readonly List<Property> _properties = new List<Property>();
    /// <summary>
    /// Case-sensitive, so "Id" and "ID" can both be stored as separate properties.
    /// </summary>
    readonly Dictionary<string, Property> _propertyDictionary = new Dictionary<string, Property>();

    internal EntityType(EntityContainer x) : base(x, SchemaElementKind.Entity)
    {
        // A new entity type starts with all three flags set to true until a caller clears them.
        HasKey = true;
        IsOpen = true;
        IsSealed = true;
    }
    internal bool HasKey
    {
        get
        {
            return _hasKey;
        }
        set
        {
            _hasKey = value;
        }
    }
    internal bool IsOpen
    {
        get
        {
            return _open;
        }
        set
        {
            _open = value;
        }
    }
    internal bool IsSealed
    {
        get
        {
            return _sealed;
        }
        set
        {
            _sealed = value;
        }
    }
    /// <summary>
    /// Shares storage with the inherited Owner, so setting either one changes the other. The
    /// getter's cast gives null when Owner is null and throws when Owner holds another kind of
    /// element.
    /// </summary>
    internal DerivedEntityType BaseType
    {
        get
        {
            return (DerivedEntityType)Owner;
        }
        set
        {
            Owner = value;
        }
    }
    internal IList<Property> Properties
    {
        get
        {
            return new System.Collections.ObjectModel.ReadOnlyCollection<Property>(_properties)
            ;
        }
    }
    internal bool TryGetProperty(string x, out Property y)
    {
        return _propertyDictionary.TryGetValue(x, out y);
    }
    internal void AddProperty(Property x)
    {
        // No check for duplicates, and the property's Owner is not set here. A repeated name keeps
        // both entries in Properties, while TryGetProperty returns the later one.
        _properties.Add(x);
        _propertyDictionary[x.Name] = x;
    }
}

/// <summary>  An element that has a superclass   </summary>
internal class DerivedEntityType : StructuredType
{
    DerivedEntityType _parentType;
    bool _hasStream;
    NavigationMapping _fromEnd;
    NavigationMapping _toEnd;
    readonly List<DerivedEntityType> _derivedTypes = new List<DerivedEntityType>();
    readonly List<EntityType> _entityTypes = new List<EntityType>();
    readonly List<NavigationMapping> _keyProperties = new List<NavigationMapping>();
    /// <summary>
    /// No code here fills this list; callers fill the groups themselves.
    /// </summary>
    readonly List<List<NavigationMapping>> _propertyGroups = new List<List<NavigationMapping>>();

    internal DerivedEntityType(SchemaContainer x) : base(x, SchemaElementKind.Entity)
    {
    }
    internal DerivedEntityType ParentType
    {
        get
        {
            return _parentType;
        }
        set
        {
            // Skipping equal values avoids adding this type twice to the same parent's list.
            if (_parentType != value)
            {
                if (_parentType != null)
                {
                    // Moving B from parent A to parent C removes B from A.DerivedTypes and then
                    // adds it to C.DerivedTypes. Both sides then agree.
                    _parentType.DerivedTypes.Remove(this);
                }
                _parentType = value;
                if (_parentType != null)
                {
                    _parentType.DerivedTypes.Add(this);
                }
            }
        }
    }
    /// <summary>
    /// The mutable list itself is returned. Adding or removing here directly does not change the
    /// child's ParentType, so the two links can disagree.
    /// </summary>
    internal List<DerivedEntityType> DerivedTypes
    {
        get
        {
            return _derivedTypes;
        }
    }
    internal bool HasStream
    {
        get
        {
            return _hasStream;
        }
        set
        {
            _hasStream = value;
        }
    }
    internal List<EntityType> EntityTypes
    {
        get
        {
            return _entityTypes;
        }
    }
    /// <summary>
    /// After the base class adds the child, a navigation mapping is also recorded by kind: key
    /// ones go to KeyProperties, and a collection one becomes FromEnd. When several collection
    /// mappings are added, the last one wins. A mapping can land in both.
    /// </summary>
    internal override void AddChild(ModelElement member, int position)
    {
        // The base class handles the child first. The extra bookkeeping below applies only when
        // the child is a NavigationMapping.
        base.AddChild(member, position);
        NavigationMapping mapping = member as NavigationMapping;
        if (mapping == null)
        {
            return;
        }
        if (mapping.IsKey)
        {
            KeyProperties.Add(mapping);
        }
        if (mapping.IsCollection)
        {
            FromEnd = mapping;
        }
    }
    internal NavigationMapping FromEnd
    {
        get
        {
            return _fromEnd;
        }
        set
        {
            _fromEnd = value;
        }
    }
    /// <summary>
    /// No code here assigns ToEnd. It is set only from outside, unlike FromEnd, which AddChild also
    /// sets.
    /// </summary>
    internal NavigationMapping ToEnd
    {
        get
        {
            return _toEnd;
        }
        set
        {
            _toEnd = value;
        }
    }
    internal List<NavigationMapping> KeyProperties
    {
        get
        {
            return _keyProperties;
        }
    }
    internal List<List<NavigationMapping>> PropertyGroups
    {
        get
        {
            return _propertyGroups;
        }
    }
}

/// <summary> An element that is part of a set </summary>
internal class EnumMember
{
    string _name;
    object _value;
    internal string Name
    {
        get
        {
            return _name;
        }
        set
        {
            _name = value;
        }
    }
    internal object Value
    {
        get
        {
            return _value;
        }
        set
        {
            _value = value;
        }
    }

    public override string ToString()
    {
        // With a null Value this gives "Name = " with nothing after it.
        return Name + " = " + Value?.ToString();
    }
}

/// <summary> An enumeration   </summary>
internal class EnumType : SchemaElement
{
    bool _flags;

    readonly List<EnumMember> _members = new List<EnumMember>();

    internal EnumType(SchemaContainer x) : base(x, SchemaElementKind.Enum)
    {
    }
    internal bool IsFlags
    {
        get { return _flags; }
        set { _flags = value; }
    }

    internal IList<EnumMember> Members
    {
        get
        {
            return new System.Collections.ObjectModel.ReadOnlyCollection<EnumMember>(_members)
            ;
        }
    }

    internal void AddMember(EnumMember x)
    {
        // No duplicate check on name or value; members keep the order in which they were added.
        _members.Add(x);
    }
}

/// <summary>
/// Holds three free-text fields, all null until set.
/// </summary>
internal class Documentation
{
    string _summary;
    string _longDescription;
    string _remarks;

    internal Documentation()
    {
    }
    internal string Summary
    {
        get { return _summary; }
        set { _summary = value; }
    }
    internal string LongDescription
    {
        get { return _longDescription; }
        set { _longDescription = value; }
    }
    internal string Remarks
    {
        get { return _remarks; }
        set { _remarks = value; }
    }
}

internal class SortOrderComparer : IComparer<ModelElement>
{
    int IComparer<ModelElement>.Compare(ModelElement x, ModelElement y)
    {
        // Both arguments must be non-null. Sorting a list that contains null throws from here.
        if (x == null) throw new ArgumentNullException("x");
        if (y == null) throw new ArgumentNullException("y");
        // Multiplying by -1 reverses the order, so larger scores come first. For example, a score
        // of 250 sorts before 20.
        var result = x.StorageSize.CompareTo(y.StorageSize) * -1;
        // Equal scores fall back to ascending Ordinal, so with equal sizes, ordinal 1 comes before
        // ordinal 3.
        if (result == 0) result = x.Ordinal.CompareTo(y.Ordinal);
        return result;
    }
}

internal class ModelElement
{
    SchemaElement _container;
    string _name;
    string _displayName;
    string _description;
    bool _primary;
    bool _sealed;
    int _ordinal;
    SchemaElement _owner;
    Descriptor _holder;
    /// <summary>
    /// Each element gets its own TypeReference, and there is no setter, so facets are changed in
    /// place on this object.
    /// </summary>
    readonly TypeReference _facets = new TypeReference();

    internal ModelElement()
    {
    }
    /// <summary>
    /// Lets subclasses choose IsPrimary at creation; ComplexTypeNavigation passes true.
    /// </summary>
    protected ModelElement(bool x)
    {
        IsPrimary = x;
    }
    internal SchemaElement Container
    {
        get { return _container; }
        set { _container = value; }
    }
    internal string Name
    {
        get { return _name; }
        set { _name = value; }
    }
    internal TypeReference Facets
    {
        get { return _facets; }
    }
    internal string DisplayName
    {
        get { return _displayName; }
        set { _displayName = value; }
    }
    internal string Description
    {
        get { return _description; }
        set { _description = value; }
    }
    internal bool IsPrimary
    {
        get { return _primary; }
        set { _primary = value; }
    }
    internal bool IsSealed
    {
        get { return _sealed; }
        set { _sealed = value; }
    }
    public override string ToString()
    {
        return Name;
    }
    internal int Ordinal
    {
        get { return _ordinal; }
        set { _ordinal = value; }
    }
    /// <summary>
    /// Gives a sort score, not a byte count. It is computed fresh from Facets on every read.
    /// </summary>
    internal int StorageSize
    {
        get
        {
            int size = 0;
            switch (Facets.PrimitiveKind)
            {
                case EdmPrimitiveTypeKind.Binary:
                    // The negative score puts binary elements after all others when sorted by
                    // SortOrderComparer.
                    size = -100;
                    break;
                case EdmPrimitiveTypeKind.Boolean:
                    // Booleans score 0 whether or not they are nullable.
                    size = 0;
                    break;
                case EdmPrimitiveTypeKind.DateTimeOffset:
                case EdmPrimitiveTypeKind.Date:
                case EdmPrimitiveTypeKind.TimeOfDay:
                    // A non-nullable date or time scores 90 and a nullable one 50.
                    if (!Facets.IsNullable) size += 40;
                    size += 50;
                    break;
                case EdmPrimitiveTypeKind.String:
                    // A nullable string with no MaxBytes scores 100. A non-nullable one with
                    // MaxBytes 50 scores 100 + 100 + 50 = 250.
                    if (!Facets.IsNullable) size += 100;
                    size += 100;
                    long? maxBytes = Facets.MaxBytes;
                    if (maxBytes.HasValue)
                    {
                        // Above 255 adds 10, from 20 to 255 adds 50, from 10 to 19 adds 30, and
                        // anything below 10 adds 20, including zero or negative values.
                        if (maxBytes.Value > 255) size += 10;
                        else if (maxBytes.Value >= 20) size += 50;
                        else if (maxBytes.Value >= 10) size += 30;
                        else size += 20;
                    }
                    break;
                default:
                    // Every other kind scores 20 when non-nullable and 0 when nullable.
                    if (!Facets.IsNullable) size += 20;
                    break;
            }
            return size;
        }
    }
    internal SchemaElement Owner
    {
        get { return _owner; }
        set { _owner = value; }
    }
    internal Descriptor Holder
    {
        get { return _holder; }
        set { _holder = value; }
    }
}

internal class ComplexTypeNavigation : ModelElement
{
    string _partner;
    ComplexTypeNavigation _parent;
    string _qualifier;
    readonly List<RelationshipEnds> _navigations = new List<RelationshipEnds>();

    internal ComplexTypeNavigation() : base(true)
    {
    }
    internal string Partner
    {
        get { return _partner; }
        set { _partner = value; }
    }
    internal ComplexTypeNavigation Parent
    {
        get { return _parent; }
        set { _parent = value; }
    }
    internal string Qualifier
    {
        get { return _qualifier; }
        set { _qualifier = value; }
    }
    internal List<RelationshipEnds> Navigations
    {
        get { return _navigations; }
    }
    internal StructuredType TargetType
    {
        get
        {
            // For a collection, the target is the element type of the collection; otherwise it is
            // the referenced element itself. The cast throws if that element is not an
            // StructuredType.
            return (StructuredType)(Facets.Kind == SchemaElementKind.Collection ? Facets.ElementType.Element : Facets.Element);
        }
    }
    internal bool IsCollection
    {
        get
        {
            // Uses the same test as TargetType, so TargetType reads the element type exactly when
            // this is true.
            return Facets.Kind == SchemaElementKind.Collection;
        }
    }
    public override string ToString()
    {
        return Name;
    }
}

/// <summary> A property </summary>
internal class Property
{
    string _name;
    string _typeName;
    /// <summary>
    /// Typed as EntityType. EntityType.AddProperty does not assign it, so it holds whatever the
    /// caller set.
    /// </summary>
    EntityType _owner;
    ComplexTypeNavigation _path;

    internal string Name
    {
        get { return _name; }
        set { _name = value; }
    }
    internal string TypeName
    {
        get { return _typeName; }
        set { _typeName = value; }
    }
    internal EntityType Owner
    {
        get { return _owner; }
        set { _owner = value; }
    }
    internal ComplexTypeNavigation Path
    {
        get { return _path; }
        set { _path = value; }
    }
    public override string ToString()
    {
        // Gives the name and type name separated by one space. A null TypeName leaves a trailing
        // space.
        return Name + " " + TypeName;
    }
}

/// <summary>  A function Element  </summary>
internal class FunctionDefinition : SchemaElement
{
    bool _bindable;
    bool _composable;
    string _schema;
    string _description;
    /// <summary>
    /// Not readonly and has a setter, unlike ModelElement's facets, so the whole reference can be
    /// replaced.
    /// </summary>
    TypeReference _facets = new TypeReference();
    readonly List<DataBinding> _associations = new List<DataBinding>();
    readonly List<ColumnMapping> _parameters = new List<ColumnMapping>();
    /// <summary>
    /// Case-sensitive lookup keyed by the parameter's name at the time it was added.
    /// </summary>
    readonly Dictionary<string, ColumnMapping> _parameterDictionary = new Dictionary<string, ColumnMapping>();

    internal FunctionDefinition(SchemaContainer x, SchemaElementKind y) : base(x, y)
    {
    }
    internal bool IsBindable
    {
        get { return _bindable; }
        set { _bindable = value; }
    }
    internal bool IsComposable
    {
        get { return _composable; }
        set { _composable = value; }
    }
    internal TypeReference Facets
    {
        get { return _facets; }
        set { _facets = value; }
    }
    internal string Schema
    {
        get { return _schema; }
        set { _schema = value; }
    }
    internal List<DataBinding> Associations
    {
        get { return _associations; }
    }
    internal IList<ColumnMapping> Parameters
    {
        get
        {
            return new System.Collections.ObjectModel.ReadOnlyCollection<ColumnMapping>(_parameters)
            ;
        }
    }
    /// <summary>
    /// Returns null rather than a bool for a missing name. Callers must check the result before
    /// using it.
    /// </summary>
    internal ColumnMapping FindParameter(string x)
    {
        ColumnMapping y;
        if (!_parameterDictionary.TryGetValue(x, out y))
        {
            return null;
        }
        return y;
    }
    internal void AddParameter(ColumnMapping x)
    {
        // The parameter is pointed back at this function before it is stored, so each added
        // parameter knows which function it belongs to.
        x.Container = this;
        _parameters.Add(x);
        // A repeated name keeps both parameters in Parameters, but FindParameter returns the later
        // one.
        _parameterDictionary[x.Name] = x;
    }
    internal string Description
    {
        get { return _description; }
        set { _description = value; }
    }
}
