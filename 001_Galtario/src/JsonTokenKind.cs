/// <summary>
/// Enumerates JSON token kinds, from Bof at zero to Eof last.
/// </summary>
enum JsonTokenKind
{
    Bof,
    Whitespace,
    OpenRound,
    CloseRound,
    OpenCurly,
    CloseCurly,
    OpenSquare,
    CloseSquare,
    Comma,
    Colon,
    ValueError,
    Eof
}
