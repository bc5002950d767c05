/// <summary>
/// Declares plain enumerations for grammar table conflicts, parser messages, parse symbol kinds,
/// binary operators, payload kinds, reader states and the symbols of a SQL grammar. Most count
/// implicitly from zero, but some pin values explicitly, so a member's number does not always
/// follow its position. Any integer can still be cast to these types, so a number outside the named
/// values gives an unnamed member rather than an error.
/// </summary>
enum ConflictKind
{
    /// <summary>
    /// Numbering starts at 1, so the default value 0 matches no named conflict; None is pinned to
    /// 5, after the real kinds.
    /// </summary>
    ShiftShift = 1,
    ShiftReduce = 2,
    ReduceReduce = 3,
    AcceptReduce = 4,
    None = 5
}
enum ParserMessageKind
{
    /// <summary>
    /// TokenRead is 0 and the rest follow by one, so the error kinds sit together from
    /// NotLoadedError at 3 to InternalError at 7.
    /// </summary>
    TokenRead = 0,
    Reduction,
    Accept,
    NotLoadedError,
    LexicalError,
    SyntaxError,
    GroupError,
    InternalError
}
enum ParseSymbolKind
{
    Nonterminal,
    Content,
    Noise,
    End,
    GroupStart,
    GroupEnd,
    /// <summary>
    /// No member has the value 6; Error is fixed at 7 while the others count 0 to 5.
    /// </summary>
    Error = 7
}
enum BinaryOperatorKind
{
    /// <summary>
    /// Values run from 0: Or and And are 0 and 1, comparisons 2 to 7, arithmetic 8 to 12, and Has
    /// 13.
    /// </summary>
    Or = 0,
    And,
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Add,
    Subtract,
    Multiply,
    Divide,
    Modulo,
    Has
}
enum PayloadKind
{
    /// <summary>
    /// None is 0, so the default value of the type is None.
    /// </summary>
    None,
    Json,
    Metadata,
    RawValue,
    Batch
}
enum ODataReaderState
{
    /// <summary>
    /// Start is 0 and Completed is 9, following declaration order.
    /// </summary>
    Start,
    FeedStart,
    FeedEnd,
    EntryStart,
    EntryEnd,
    NavigationLinkStart,
    NavigationLinkEnd,
    EntityReferenceLink,
    Exception,
    Completed
}
enum SqlSymbolKind
{
    /// <summary>
    /// Every member carries a fixed number, so reordering the list does not change values; 0 to 4
    /// are Eof, Error, Comment, Newline and Whitespace.
    /// </summary>
    Eof = 0, Error = 1, Comment = 2, Newline = 3, Whitespace = 4,
    /// <summary>
    /// Members 5 to 136 name punctuation, then keywords and literal kinds in alphabetical order,
    /// with Caret, Pipe and Tilde last; 137 to 249 name grammar constructs such as Selectstatement
    /// and Whereclause, again alphabetically. The 2 suffix, as in Percent2 at 97 beside Percent at
    /// 11, separates a name from the member with the same base name.
    /// </summary>
    Timesdiv = 5, Minusminus = 6, Divtimes = 7, Exclamlt = 8, Exclameq = 9, Exclamgt = 10, Percent = 11, Amp = 12, Lparen = 13, Rparen = 14, Times = 15, Plus = 16, Comma = 17, Minus = 18, Dot = 19, Div = 20, Semi = 21, Lt = 22, Lteq = 23, Ltgt = 24, Eq = 25, Gt = 26, Gteq = 27, Absent = 28, All = 29, And = 30, Apply = 31, As = 32, Asc = 33, Auto = 34, Base64 = 35, Begin = 36, Between = 37, Binary = 38, Browse = 39, By = 40, Caller = 41, Case = 42, Cast = 43, Collate = 44, Convert = 45, Count = 46, Create = 47, Cross = 48, Declare = 49, Desc = 50, Distinct = 51, Elements = 52, Else = 53, End = 54, Escape = 55, Except = 56, Exec = 57, Execute = 58, Exists = 59, Explicit = 60, For = 61, From = 62, Full = 63, Function = 64, Group = 65, Hash = 66, Having = 67, Hexliteral = 68, Id = 69, If = 70, In = 71, Inner = 72, Insert = 73, Integerliteral = 74, Intersect = 75, Into = 76, Is = 77, Join = 78, Left = 79, Like = 80, Login = 81, Loop = 82, Maxrecursion = 83, Merge = 84, Not = 85, Null = 86, Off = 87, On = 88, Option = 89, Or = 90, Order = 91, Outer = 92, Over = 93, Owner = 94, Partition = 95, Path = 96, Percent2 = 97, Pivot = 98, Print = 99, Procedure = 100, Quotedid = 101, Raiserror = 102, Raw = 103, Realliteral = 104, Recompile = 105, Return = 106, Returns = 107, Revert = 108, Right = 109, Root = 110, Select = 111, Self = 112, Set = 113, Stringliteral = 114, Systemvarid = 115, Table = 116, Then = 117, Ties = 118, Top = 119, Type = 120, Union = 121, User = 122, Values = 123, Varid = 124, View = 125, When = 126, Where = 127, While = 128, With = 129, Xml = 130, Xmldata = 131, Xmlschema = 132, Xsinil = 133, Caret = 134, Pipe = 135, Tilde = 136, Aliasname = 137, Casewhenexpression = 138, Casewhenexpressionlist = 139, Casewhenpredicate = 140, Casewhenpredicatelist = 141, Collationname = 142, Columnitem = 143, Columnitemlist = 144, Columnname = 145, Columnnamegroup = 146, Columnnamelist = 147, Columnnamequalified = 148, Columnwild = 149, Columnwildqualified = 150, Commandstatement = 151, Crossjointype = 152, Cte = 153, Ctelist = 154, Declaration = 155, Declarecolumn = 156, Declarecolumnlist = 157, Declareitem = 158, Declareitemlist = 159, Declarestatement = 160, Defaultvalue = 161, Executeasclause = 162, Executeasclausecontext = 163, Executeascontext = 164, Executeasstatement = 165, Executecode = 166, Executecodestatement = 167, Expression = 168, Expressionadd = 169, Expressionaddsign = 170, Expressioncase = 171, Expressionlist = 172, Expressionmult = 173, Expressionmultsign = 174, Expressionnegate = 175, Expressionnegatesign = 176, Expressionparens = 177, Forxmlclause = 178, Fromclause = 179, Functioncall = 180, Functionnamequalified = 181, Groupclause = 182, Havingclause = 183, Ifstatement = 184, Insertstatement = 185, Integerliteral2 = 186, Join2 = 187, Joinchain = 188, Joinhint = 189, Jointype = 190, Literal = 191, Numberliteral = 192, Objectname = 193, Objectnamequalified = 194, Optionalpercent = 195, Optionalwithties = 196, Order2 = 197, Orderclause = 198, Orderlist = 199, Ordertype = 200, Parameteritem = 201, Parameterlist = 202, Predicate = 203, Predicateand = 204, Predicatecompare = 205, Predicatenot = 206, Predicateor = 207, Queryhint = 208, Queryhintoption = 209, Queryhintoptionlist = 210, Rankingarguments = 211, Restriction = 212, Resulttype = 213, Rowsetalias = 214, Rowsetcombineclause = 215, Rowsetcombinetype = 216, Schemaname = 217, Selectquery = 218, Selectstatement = 219, Setoptionstatement = 220, Setstatement = 221, Setvalue = 222, Setvaluelist = 223, Setvariablestatement = 224, Source = 225, Sourcerowset = 226, Sql = 227, Statement = 228, Statementblock = 229, Statementlist = 230, Statementlistblock = 231, Stringliteral2 = 232, Systemvariablename = 233, Tablenamequalified = 234, Terminator = 235, Toggle = 236, Toplegacy = 237, Tuple = 238, Typename = 239, Typenamequalified = 240, Value = 241, Valueslist = 242, Variablename = 243, Whereclause = 244, Whilestatement = 245, Withclause = 246, Xmlcommondirectives = 247, Xmlelementsdirectives = 248, Xmlspec = 249
}
