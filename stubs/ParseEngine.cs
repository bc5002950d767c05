// Stand-in for the outside LALR parser engine (its parse tree and driver), whose grammar table
// sql.egt does not ship. Only the members the project calls.
internal class ParseNode
{
}

internal class ParseOptions
{
}
