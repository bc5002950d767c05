/// <summary>
/// Mutable record of naming and metadata for one schema element. The constructor sets only format
/// and kind, and every other value is assigned afterward through internal setters. ToString returns
/// the name.
/// </summary>
class Descriptor
{
    string m_name;
    string m_displayName;
    string m_description;
    string m_comment;
    SchemaElementKind m_kind;
    EntityContainer m_format;
    SchemaElement m_owner;
    /// <summary>
    /// Nullable so that "never set" (null) stays distinct from an explicit true or false.
    /// </summary>
    bool? m_isEnabled;

    internal string Name { get => m_name; set => m_name = value; }

    internal string DisplayName { get => m_displayName; set => m_displayName = value; }

    internal string Description { get => m_description; set => m_description = value; }

    internal string Comment { get => m_comment; set => m_comment = value; }

    internal SchemaElementKind Kind { get => m_kind; set => m_kind = value; }

    internal EntityContainer Format { get => m_format; set => m_format = value; }

    internal SchemaElement Owner { get => m_owner; set => m_owner = value; }

    internal bool? IsEnabled { get => m_isEnabled; set => m_isEnabled = value; }

    /// <summary>
    /// Only format and kind are required; name, display name, description, comment and owner stay null until
    /// assigned.
    /// </summary>
    internal Descriptor(EntityContainer format, SchemaElementKind kind)
    {
        Format = format;
        Kind = kind;
    }

    public override string ToString()
    {
        // Returns null until Name is assigned; string concatenation and formatting show that as
        // empty.
        return Name;
    }
}
