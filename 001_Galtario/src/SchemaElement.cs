/// <summary>
/// Base for named schema items that belong to a SchemaContainer, with read-only and fixed flags and
/// a linked database object. QualifiedName prefixes LocalName with the container's namespace and a
/// dot only when that namespace is non-empty: namespace "Sales" and name "Order" give
/// "Sales.Order", and an empty namespace gives "Order". Container must be set before QualifiedName
/// or ToString is read, or a NullReferenceException follows. The constructor is protected, so only
/// derived types create instances.
/// </summary>
internal class SchemaElement
{
    private SchemaContainer _Container;
    private string _LocalName;
    private SchemaElementKind _Kind;
    private bool _IsReadOnly;
    private bool _IsFixed;
    private DbObject _DatabaseObject;
    protected SchemaElement(SchemaContainer container, SchemaElementKind kind)
    {
        Container = container;
        Kind = kind;
    }

    internal SchemaContainer Container
    {
        get
        {
            return _Container;
        }
        set { _Container = value; }
    }

    internal string LocalName
    {
        get { return _LocalName; }
        set { _LocalName = value; }
    }

    internal SchemaElementKind Kind
    {
        get { return _Kind; }
        set { _Kind = value; }
    }

    internal string QualifiedName
    {
        get
        {
            if (!string.IsNullOrEmpty(Container.NamespaceName))
            {
                return Container.NamespaceName + "." + LocalName;
            }
            return LocalName;
        }
    }

    internal bool IsReadOnly
    {
        get { return _IsReadOnly; }
        set { _IsReadOnly = value; }
    }

    internal bool IsFixed
    {
        get { return _IsFixed; }
        set { _IsFixed = value; }
    }

    public override string ToString()
    {
        return QualifiedName;
    }

    internal DbObject DatabaseObject
    {
        get { return _DatabaseObject; }
        set { _DatabaseObject = value; }
    }
}
