/// <summary>
/// Steps taken while reading a batch request.
/// </summary>
enum BatchState
{
    Initial,
    Operation,
    ChangeSetStart,
    ChangeSetEnd,
    Completed,
    Exception
}
/// <summary>
/// Each value is the ASCII code of the letter in its comment and tags a section in serialized
/// parser tables.
/// </summary>
enum SerializedSectionTag : byte
{
    InitialStates = 0x49, // (I)
    Symbol = 0x53, // (S)
    Production = 0x52, // (R)
    DFAState = 0x44, // (D)

    LRState = 0x4c,   // (L)
    Property = 0x70,  // (p)
    CharRanges = 0x63,    // (c)
    Group = 0x67, // (g)
    TableCounts = 0x74    // (t)
}
