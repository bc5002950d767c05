/// <summary>
/// Enumerates schema element kinds and key constraint kinds; zero is None and Unknown.
/// </summary>
enum SchemaElementKind
{
    None,
    Primitive,
    Collection,
    Complex,
    Enum,
    Entity,
    Function,
    Action,
    Singleton,
    EntityContainer
}
enum KeyConstraintKind
{
    Unknown = 0,
    PrimaryKey,
    Unique,
    ForeignKey,
    Index
}
