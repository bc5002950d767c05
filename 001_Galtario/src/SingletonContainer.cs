/// <summary>
/// A Singleton-kind Descriptor whose Entities property reads and writes the base Owner and casts it
/// to DerivedEntityType on read.
/// </summary>
internal class SingletonContainer : Descriptor
{
    internal SingletonContainer(EntityContainer container)
        : base(container, SchemaElementKind.Singleton)
    {
    }

    internal DerivedEntityType Entities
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
}
