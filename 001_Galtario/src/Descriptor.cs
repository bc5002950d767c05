class Descriptor
{
    string m_name;
    string m_path;
    string m_url;
    string m_version;
    SchemaElementKind m_kind;
    EntityContainer m_format;
    SchemaElement m_owner;
    /// <summary>
    /// Nullable, so null means the flag was never set, as distinct from false.
    /// </summary>
    bool? m_isEnabled;

    internal string Name { get => m_name; set => m_name = value; }

    internal string Path { get => m_path; set => m_path = value; }

    internal string Url { get => m_url; set => m_url = value; }

    internal string Version { get => m_version; set => m_version = value; }

    internal SchemaElementKind Kind { get => m_kind; set => m_kind = value; }

    internal EntityContainer Format { get => m_format; set => m_format = value; }

    internal SchemaElement Owner { get => m_owner; set => m_owner = value; }

    internal bool? IsEnabled { get => m_isEnabled; set => m_isEnabled = value; }

    /// <summary>
    /// Only format and kind are required; name, path, url, version and owner stay null until
    /// assigned.
    /// </summary>
    internal Descriptor(EntityContainer format, SchemaElementKind kind)
    {
        Format = format;
        Kind = kind;
    }

    /// <summary>
    /// Returns null while Name is unset.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
