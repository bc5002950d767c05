/// <summary>
/// Structured schema element fixed to kind Complex, owning one TypeReference created with it and
/// exposed read-only as Store.
/// </summary>
class ComplexHandler : StructuredType
{
    readonly TypeReference m_store = new TypeReference();

    internal ComplexHandler(SchemaContainer container) : base(container, SchemaElementKind.Complex)
    {
    }

    internal TypeReference Store { get => m_store; }
}
