/// <summary>
/// Enumerates formula token kinds, and unary operators with Negate as zero.
/// </summary>
enum FormulaTokenKind
{
    Unknown,
    Value,
    UnaryOperator,
    BinaryOperator,
    Function,
    Error,
    OpenFunction
}
enum UnaryOperatorKind
{
    Negate = 0,
    Not
}
