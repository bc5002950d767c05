/*
 * Reduces SQL text written for a named database dialect to a query and walks its parse tree to
 * fill a ParseResult. Sanitize first strips dialect-specific wrappers such as procedure bodies,
 * cursor declarations and view headers. ParserHelper.TryParse then parses the text against grammar
 * tables loaded from an embedded resource. If parsing succeeds, Translate recurses over the tree
 * and dispatches on each node's rule. The ParseResult's Origin and Target fields serve as shared
 * state that tells deeper nodes which statement kind and clause they are in. ProcessStatements
 * runs last, whether or not parsing succeeded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class SqlGrammarParser
{
    /// <summary>
    /// Grammar tables used by the instance Parse overload; LoadOptions sets this to null when no
    /// matching resource loads.
    /// </summary>
    readonly ParseOptions parseOptions;

    /// <summary>
    /// Because of the Conditional attribute, calls to these empty loggers are dropped from builds
    /// that do not define DEBUG.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void DebugLog(string message) { }
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void DebugLog(string category, string message) { }

    /// <summary>
    /// Debug helper that parses a file with the embedded tables. "AUTO" matches no dialect in
    /// Sanitize, so the text is only trimmed. It prints the rebuilt SQL and then any parser
    /// message.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void PrintParsedFile( string path )
    {
        var text = File.ReadAllText(path) ;
        var result = new SqlGrammarParser().Parse(text, "AUTO");

        Console.WriteLine(result.BuildSql());

        if(!string.IsNullOrEmpty(result.RawText))
            Console.WriteLine(result.RawText);
    }

    /// <summary>
    /// Same as the overload above, but it parses against a grammar file on disk instead of the
    /// embedded resource, and it prints only the rebuilt SQL.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void PrintParsedFile( string path, string grammarPath )
    {
        var text = File.ReadAllText(path);
        var options  = new ParseOptions();
            options.LoadTables(grammarPath);
        var result = Parse(text, "AUTO", options);

        Console.WriteLine(result.BuildSql());
    }

    internal SqlGrammarParser()
    {
        parseOptions = LoadOptions("sql.egt");
    }

    /// <summary>
    /// Finds the first manifest resource whose name ends with fileName, ignoring case, and loads
    /// grammar tables from it. It returns null when no resource matches or when the first match
    /// does not yield loaded tables; later matches are never tried.
    /// </summary>
    static ParseOptions LoadOptions( string fileName )
    {
        Assembly assembly = Assembly.GetExecutingAssembly();

        string[] resourceNames   = assembly.GetManifestResourceNames();
        var options = new ParseOptions();

        for( int i = 0 ; i < resourceNames.Length ; ++i )
        {
            if( !resourceNames[i].EndsWith(fileName, StringComparison.OrdinalIgnoreCase) )
                continue;

            // The using block disposes the reader, and with it the resource stream, before the
            // options are returned.
            using (var reader = new BinaryReader( assembly.GetManifestResourceStream( resourceNames[i] ), Encoding.ASCII))
            {
                options.LoadTables( reader );

                return options.TablesLoaded() ? options : null;
            }
        }
        return null;
    }

    internal ParseResult Parse( string text, string dbType )
    {
        return Parse(text, dbType, parseOptions);
    }

    /// <summary>
    /// Sanitize runs before TryParse, so the grammar only ever sees the reduced text. Translate
    /// runs only on a successful parse, but ProcessStatements is called in both cases.
    /// </summary>
    internal static ParseResult Parse( string text, string dbType, ParseOptions options )
    {
        text = Sanitize(text, dbType);

        var result = new ParseResult();
        ParseNode tree  = null;
        string message = null;

        // RawText takes whatever the parser reports through the message argument, whether or not
        // parsing succeeded.
        result.IsParsed = ParserHelper.TryParse(text, options, ref tree, ref message);
        result.RawText = message;

        if(result.IsParsed)
            Translate(tree, result);

        result.ProcessStatements();

        return result;
    }

    /// <summary>
    /// Returns null for null or empty text before dbType is read. For any other text, dbType must
    /// be non-null, because ToUpperInvariant is called on it; the dialect name is matched without
    /// regard to case.
    /// </summary>
    private static string Sanitize(string text, string dbType)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        text = text.Trim();
        var dbTypeName = dbType.ToUpperInvariant();

        switch (dbTypeName)
        {
            case "POSTGRESQL":
                {
                    // Strips an outer BEGIN … END. The 5 and 8 are the length of BEGIN and of
                    // BEGIN plus END; such text is at least 8 characters, so the length never goes
                    // negative. For example, "BEGIN SELECT 1; END" (19 chars) gives Substring(5,
                    // 11) = " SELECT 1; ", which trims to "SELECT 1;".
                    if (text.StartsWith("BEGIN", StringComparison.OrdinalIgnoreCase) && text.EndsWith("END", StringComparison.OrdinalIgnoreCase))
                    {
                        text = text.Substring(5, text.Length - 8).Trim();
                    }

                    // 12 is the length of "RETURN QUERY" including its space, so only the query
                    // that follows it remains.
                    if (text.StartsWith("RETURN QUERY", StringComparison.OrdinalIgnoreCase))
                    {
                        text = text.Remove(0, 12).TrimStart();
                    }
                    else if (text.IndexOf("RETURN", StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        // This branch runs only when RETURN appears after the first character. It
                        // replaces a DECLARE … BEGIN OPEN cursor FOR SELECT … RETURN name; END
                        // block with its SELECT, up to the RETURN. When the pattern does not
                        // match, the text is left unchanged.
                        text = Regex.Replace(text, @"[\s]*?DECLARE[\s\S]*?BEGIN[\s]*?OPEN[\s\S]*?FOR[\s]*?(SELECT[\s\S]*)RETURN\s*[\w\d_]+;\s*END", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    }
                    return text;
                }
            case "MYSQL":
                {
                    // Unlike PostgreSQL, a stripped BEGIN … END body is returned at once, without
                    // the view handling below.
                    if (text.StartsWith("BEGIN", StringComparison.OrdinalIgnoreCase) && text.EndsWith("END", StringComparison.OrdinalIgnoreCase))
                    {
                        return text.Substring(5, text.Length - 8).Trim();
                    }

                    if (!text.StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase))
                        return text;

                    // Only CREATE statements that contain ALGORITHM= are cut down to their select;
                    // all other text passes through unchanged.
                    if (text.IndexOf("ALGORITHM=", StringComparison.OrdinalIgnoreCase) < 0)
                        return text;

                    // Uses a culture-sensitive, case-sensitive search for " VIEW", while the later
                    // searches ignore case. For "CREATE ALGORITHM=UNDEFINED VIEW v AS select a
                    // from t", the " AS " search starts at the view, the " select " search starts
                    // at " AS ", and the result is "select a from t".
                    int index = text.IndexOf(" VIEW");
                    if (index > 0)
                    {
                        index = text.IndexOf(" AS ", index, StringComparison.OrdinalIgnoreCase);
                        if (index > 0)
                        {
                            // The match starts at the space before select, so Substring(index +
                            // 1) begins exactly at the select keyword.
                            index = text.IndexOf(" select ", index, StringComparison.OrdinalIgnoreCase);
                            if (index > 0)
                            {
                                text = text.Substring(index + 1);
                            }
                        }
                    }
                    return text;
                }
            case "SNOWFLAKE":
                {
                    if (!text.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase))
                        return text;

                    // The ordinal match needs an uppercase " VIEW ". Every modifier between CREATE
                    // and VIEW is dropped, so "CREATE OR REPLACE SECURE VIEW v AS …" becomes
                    // "CREATE VIEW v AS …".
                    int index = text.IndexOf(" VIEW ", StringComparison.Ordinal);
                    if (index > 0)
                    {
                        text = "CREATE" + text.Substring(index);
                    }
                    return text;
                }
            case "ORACLE":
                {
                    if (!text.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase))
                        return text;

                    // For views, the text is cut only when ") AS" occurs and the first SELECT
                    // anywhere comes after it. "CREATE VIEW v (a, b) AS SELECT a, b FROM t" yields
                    // "SELECT a, b FROM t". A view with no column list, or with an earlier SELECT,
                    // is returned whole.
                    int index = text.IndexOf(" VIEW ", StringComparison.Ordinal);
                    if (index > 0)
                    {
                        int asIndex = text.IndexOf(") AS", StringComparison.Ordinal);
                        if (asIndex > 0)
                        {
                            int selectIndex = text.IndexOf("SELECT", StringComparison.OrdinalIgnoreCase);
                            if (selectIndex > asIndex)
                            {
                                text = text.Substring(selectIndex);
                            }
                        }
                        return text;
                    }

                    // The PROCEDURE match is ordinal and must come after the first character, and
                    // the text must end with END; (case ignored) before the regex is tried.
                    index = text.IndexOf("PROCEDURE", StringComparison.Ordinal);
                    if (index > 0 && text.EndsWith("END;", StringComparison.OrdinalIgnoreCase))
                    {
                        // Keeps what follows OPEN DATA FOR Column to the final END;, which is the
                        // procedure's result query. A body without that phrase is left unchanged
                        // by Regex.Replace.
                        string body = Regex.Replace(text, @"[\S\s]*?OPEN\s*DATA\s*FOR[ \s]*(.*)END;", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        if (!string.IsNullOrEmpty(text))
                        {
                            text = body;
                        }
                    }
                    return text;
                }
            case "NUODB":
                {
                    // The VIEW search starts at index 9, past the leading VIEWDEF keyword.
                    // Everything before the later VIEW is replaced by "CREATE ", and the text is
                    // returned even when no VIEW is found.
                    if (text.StartsWith("VIEWDEF", StringComparison.OrdinalIgnoreCase))
                    {
                        int index = text.IndexOf("VIEW", 9, StringComparison.OrdinalIgnoreCase);
                        if (index > 0)
                        {
                            text = "CREATE " + text.Remove(0, index);
                        }
                        return text;
                    }

                    // Only text ending with END_PROCEDURE that also contains RETURNS after its
                    // first character goes through the INSERT INTO rewrite; if the pattern does
                    // not match, the text is unchanged.
                    if (text.EndsWith("END_PROCEDURE", StringComparison.OrdinalIgnoreCase))
                    {
                        int index = text.IndexOf("RETURNS", StringComparison.OrdinalIgnoreCase);
                        if (index > 0)
                        {
                            // The back-reference \1 requires the INSERT INTO target to be the same
                            // name declared after RETURNS; group 2 keeps the rows inserted, Column to
                            // END_PROCEDURE.
                            string pattern = @"[\s\S]*?RETURNS\s*([\w\d_]+)\s[\S\s]*?INSERT\s*INTO\s*\1[ \s]*(.*)END_PROCEDURE";
                            text = Regex.Replace(text, pattern, "$2", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        }
                    }
                    return text;
                }
            case "DB2":
                {
                    // Applies to any text, not only CREATE statements. It keeps the query between
                    // DECLARE c CURSOR WITH RETURN FOR and the first OPEN of that same cursor
                    // name. The text before and after, including everything after OPEN c;, is
                    // discarded. If there is no match, the text is unchanged.
                    string pattern = @"[\s\S]*?DECLARE\s+(\S+)\s+CURSOR\s+WITH\s+RETURN\s+FOR\s+([\s\S]*?)OPEN\s+\1\s*;[\s\S]*";
                    text = Regex.Replace(text, pattern, "$2", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return text;
                }
            // These dialects, and any unrecognised name such as "AUTO", get only the trim done
            // above.
            case "SQLSERVER":
            case "SQLITE":
            default:
                return text;
        }
    }

    /// <summary>
    /// Child data arrives untyped, so it is cast here; any value that is not a ParseNode throws
    /// InvalidCastException.
    /// </summary>
    static void Translate( object node, ParseResult result ) {
        Translate((ParseNode)node, result);
    }

    /// <summary>
    /// Recursive walk keyed on the rule index read from node.Parent. The fixed child positions used
    /// below (node[4], node[10] and so on) are offsets into the matched rule's symbols, so they
    /// must change if the grammar tables change. Rules that reach no case fall through to
    /// TranslateUnhandled.
    /// </summary>
    static void Translate(ParseNode node, ParseResult result)
    {
        SqlParseSymbol symbol = (SqlParseSymbol)node.Parent.TableIndex;

        switch (symbol)
        {
            // For these rules the whole subtree is ignored and nothing is recorded; for example,
            // GROUP BY content and plain function calls are not visited.
            case SqlParseSymbol.Objectnamequalified:
            case SqlParseSymbol.Functionnamequalified:
            case SqlParseSymbol.Forxmlclause:
            case SqlParseSymbol.Rowsetcombineclause2:
            case SqlParseSymbol.Groupclause:
            case SqlParseSymbol.Statement6:
            case SqlParseSymbol.Statement7:
            case SqlParseSymbol.Statement9:
            case SqlParseSymbol.Declareitem_As:
            case SqlParseSymbol.Declareitem:
            case SqlParseSymbol.Declareitem_As_Table_Lparen_Rparen:
            case SqlParseSymbol.Declareitem_Table_Lparen_Rparen:
            case SqlParseSymbol.Setstatement2:
            case SqlParseSymbol.Source_Lparen_Rparen:
            case SqlParseSymbol.Sourcerowset:
            case SqlParseSymbol.Sourcerowset_Lparen_Rparen:
            case SqlParseSymbol.Sourcerowset_Lparen_Rparen2:
            case SqlParseSymbol.Sourcerowset_Lparen_Values_Rparen_Lparen_Rparen:
            case SqlParseSymbol.Sourcerowset_Lparen_Rparen_Pivot_Lparen_Lparen_Rparen_For_In_Lparen_Rparen_Rparen:
            case SqlParseSymbol.Sourcerowset_Lparen_Rparen3:
            case SqlParseSymbol.Expressioncase_Case_Else_End:
            case SqlParseSymbol.Expressioncase_Case_End:
            case SqlParseSymbol.Expressioncase_Case_Else_End2:
            case SqlParseSymbol.Expressioncase_Case_End2:
            case SqlParseSymbol.Value4:
            case SqlParseSymbol.Functioncall_Count_Lparen_Rparen:
            case SqlParseSymbol.Functioncall_Count_Lparen_Rparen2:
            case SqlParseSymbol.Functioncall_Left_Lparen_Comma_Rparen:
            case SqlParseSymbol.Functioncall_Right_Lparen_Comma_Rparen:
            case SqlParseSymbol.Functioncall_Lparen_Rparen:
            case SqlParseSymbol.Functioncall_Lparen_Rparen_Over_Lparen_Rparen:
                return;

            // Structural rules that record nothing themselves and only descend into their
            // nonterminal children.
            case SqlParseSymbol.Sql:
            case SqlParseSymbol.Sql2:
            case SqlParseSymbol.Statementlistblock:
            case SqlParseSymbol.Statementblock:
            case SqlParseSymbol.Statement:
            case SqlParseSymbol.Statement4:
            case SqlParseSymbol.Statement5:
            case SqlParseSymbol.Statement8:
            case SqlParseSymbol.Executecodestatement_Execute_Lparen_Rparen:
            case SqlParseSymbol.Executecodestatement_Exec_Lparen_Rparen:
            case SqlParseSymbol.Declarestatement_Declare:
            case SqlParseSymbol.Declareitemlist_Comma:
            case SqlParseSymbol.Declareitemlist:
            case SqlParseSymbol.Setstatement:
            case SqlParseSymbol.Withclause_With:
            case SqlParseSymbol.Withclause:
            case SqlParseSymbol.Ctelist_Comma:
            case SqlParseSymbol.Ctelist:
            case SqlParseSymbol.Columnitem2:
            case SqlParseSymbol.Source:
            case SqlParseSymbol.Joinchain:
            case SqlParseSymbol.Joinchain2:
            case SqlParseSymbol.Expressionlist_Comma:
            case SqlParseSymbol.Expressionlist:
            case SqlParseSymbol.Expression:
            case SqlParseSymbol.Expressionmult2:
            case SqlParseSymbol.Expressionnegate2:
            case SqlParseSymbol.Expressioncase:
            case SqlParseSymbol.Value5:
                TranslateChildren(node, result);
                return;

            // For these declarations only the body child is walked, so the names and parameter
            // lists in the header are ignored.
            case SqlParseSymbol.Declaration_Create_View_As:
                Translate(node[4].Data, result);
                return;

            case SqlParseSymbol.Declaration_Create_Procedure_As:
                Translate(node[6].Data, result);
                return;

            case SqlParseSymbol.Declaration_Create_Function_Lparen_Rparen_Returns_As_Return:
                Translate(node[10].Data, result);
                return;

            case SqlParseSymbol.Statementlistblock_Begin_End:
            case SqlParseSymbol.Statementblock_Begin_End:
                Translate(node[1].Data, result);
                return;

            // Origin is reset before the list is walked, so a statement kind left by an earlier
            // list does not carry into this one.
            case SqlParseSymbol.Statementlist:
                result.Origin = QueryContext.StatementKind.Undefined;
                Translate(node[0].Data, result);
                Translate(node[2].Data, result);
                return;

            case SqlParseSymbol.Statementlist2:
                result.Origin = QueryContext.StatementKind.Undefined;
                Translate(node[0].Data, result);
                return;

            case SqlParseSymbol.Statement2:
                result.Origin = QueryContext.StatementKind.Declare;
                TranslateChildren(node, result);
                return;

            case SqlParseSymbol.Statement3:
                result.Origin = QueryContext.StatementKind.Set;
                TranslateChildren(node, result);
                return;

            case SqlParseSymbol.Ifstatement_If_Else:
                Translate(node[2].Data, result);
                Translate(node[4].Data, result);
                return;

            case SqlParseSymbol.Ifstatement_If:
            case SqlParseSymbol.Whilestatement_While:
                Translate(node[2].Data, result);
                return;

            case SqlParseSymbol.Executecode:
                {
                    // EXEC of a variable is resolved through the literal text built Column from
                    // earlier SET or DECLARE assignments. An unknown name sets "Unknown" and
                    // stops. Several EXECs are joined with newlines.
                    LiteralBuilder literal = result.FindEntry(JoinTokens(node[0].Data));
                    if (literal == null)
                    {
                        result.ExecCommand = "Unknown";
                        return;
                    }

                    if (string.IsNullOrEmpty(result.ExecCommand))
                        result.ExecCommand = literal.Text;
                    else
                        result.ExecCommand = string.Concat(result.ExecCommand, Environment.NewLine, literal.Text);
                    return;
                }

            // EnsureEntry registers the variable before its value expression is walked. With
            // Origin set to Set, the Expressioncase2 and Value2 cases then append literal text to
            // that entry.
            case SqlParseSymbol.Declareitem_As_Eq:
                result.Origin = QueryContext.StatementKind.Set;
                result.EnsureEntry(JoinTokens(node[0].Data));
                Translate(node[4].Data, result);
                return;

            case SqlParseSymbol.Declareitem_Eq:
                result.Origin = QueryContext.StatementKind.Set;
                result.EnsureEntry(JoinTokens(node[0].Data));
                Translate(node[3].Data, result);
                return;

            case SqlParseSymbol.Setvariablestatement_Set_Eq:
                result.Origin = QueryContext.StatementKind.Set;
                result.EnsureEntry(JoinTokens(node[1].Data));
                Translate(node[3].Data, result);
                return;

            // A new QueryContext with a first QueryScope must exist before the children run,
            // because the clause cases below write through result.CurrentStatement and the column,
            // source and reference members reached from it.
            case SqlParseSymbol.Selectstatement:
                result.Origin = QueryContext.StatementKind.Select;
                result.Target = QueryContext.ClauseKind.Undefined;
                result.Statements.Add(new QueryContext());
                result.CurrentStatement.Scopes.Add(new QueryScope());
                Translate(node[0].Data, result);
                Translate(node[1].Data, result);
                return;

            case SqlParseSymbol.Cte_As_Lparen_Rparen:
                result.CurrentStatement.KnownAliases.Add(JoinTokens(node[0].Data));
                return;

            // Target is set before each clause is walked, so Value, Value2 and Expressioncase2
            // know whether a name is a projected column or a WHERE operand. Only children 3–6 and
            // 10 are visited; other positions are skipped.
            case SqlParseSymbol.Selectquery_Select:
                result.Target = QueryContext.ClauseKind.ColumnItemList;
                Translate(node[3].Data, result);
                result.Target = QueryContext.ClauseKind.FromClause;
                Translate(node[4].Data, result);
                result.Target = QueryContext.ClauseKind.WhereClause;
                Translate(node[5].Data, result);
                result.Target = QueryContext.ClauseKind.GroupClause;
                Translate(node[6].Data, result);
                result.Target = QueryContext.ClauseKind.RowsetCombineClause;
                Translate(node[10].Data, result);
                return;

            case SqlParseSymbol.Selectquery_Select2:
                result.Target = QueryContext.ClauseKind.ColumnItemList;
                Translate(node[3].Data, result);
                result.Target = QueryContext.ClauseKind.RowsetCombineClause;
                Translate(node[5].Data, result);
                return;

            // Each list node adds one ProjectionItem, and the Columnitem cases below fill it
            // through result.CurrentColumn.
            case SqlParseSymbol.Columnitemlist_Comma:
            case SqlParseSymbol.Columnitemlist:
                result.CurrentSource.Projections.Add(new ProjectionItem());
                TranslateChildren(node, result);
                return;

            case SqlParseSymbol.Columnitem:
                ReadProjection(node, result.CurrentColumn);
                return;

            // The alias is stored before the expression is walked. LastToken keeps only the
            // unquoted last token of a one- or two-token alias.
            case SqlParseSymbol.Columnitem3:
                result.CurrentColumn.RawAlias = LastToken(node[1].Data);
                Translate(node[0].Data, result);
                return;

            case SqlParseSymbol.Columnitem_As:
                result.CurrentColumn.RawAlias = LastToken(node[2].Data);
                Translate(node[0].Data, result);
                return;

            // In this form the alias comes first (alias = expression), so the positions are
            // reversed compared with the AS forms.
            case SqlParseSymbol.Columnitem_Eq:
                result.CurrentColumn.RawAlias = LastToken(node[0].Data);
                Translate(node[2].Data, result);
                return;

            case SqlParseSymbol.Columnitem_Eq2:
                result.CurrentColumn.IsWildcard = true;
                return;

            // FROM and each JOIN add a fresh ColumnRef, which Sourcerowset2 then fills through
            // result.CurrentReference.
            case SqlParseSymbol.Fromclause_From:
                result.CurrentSource.Columns.Add(new ColumnRef());
                TranslateChildren(node, result);
                return;

            // ReadReference places a dotted source name into Table and Column. For
            // "sales.dbo.orders", Table is "dbo", Column is "orders", and the first part is
            // dropped.
            case SqlParseSymbol.Sourcerowset2:
                ReadReference(node[0].Data, result.CurrentReference);
                result.CurrentReference.Alias = LastToken(node[1].Data);
                return;

            // Schema receives the space-joined text of the first child before the joined source is
            // walked into the new ColumnRef.
            case SqlParseSymbol.Join_On:
            case SqlParseSymbol.Join:
                result.CurrentSource.Columns.Add(new ColumnRef());
                result.CurrentReference.Schema = JoinTokens(node[0].Data);
                Translate(node[1].Data, result);
                return;

            case SqlParseSymbol.Whereclause_Where:
                Translate(node[1].Data, result);
                return;

            // Marks the statement as aggregated without walking the grouping expressions.
            case SqlParseSymbol.Groupclause_Group_By:
                result.CurrentStatement.IsAggregate = true;
                return;

            // Each combining clause opens a new QueryScope named by the joined tokens of its
            // operator child, for example "UNION ALL", and the following query is walked into it.
            case SqlParseSymbol.Rowsetcombineclause:
                result.CurrentStatement.Scopes.Add(new QueryScope() { Name = JoinTokens(node[0].Data) });
                Translate(node[1].Data, result);
                return;

            case SqlParseSymbol.Expressionadd:
            case SqlParseSymbol.Expressionmult:
                Translate(node[0].Data, result);
                Translate(node[2].Data, result);
                return;

            case SqlParseSymbol.Expressionadd2:
            case SqlParseSymbol.Expressioncase_Collate:
                Translate(node[0].Data, result);
                return;

            case SqlParseSymbol.Expressionnegate:
                Translate(node[1].Data, result);
                return;

            // In a SELECT column list, the expression text becomes the column's Suffix. In a SET
            // or DECLARE assignment, it is appended to the variable being built. Under any other
            // Origin or Target it is ignored.
            case SqlParseSymbol.Expressioncase2:
                switch (result.Origin)
                {
                    case QueryContext.StatementKind.Select:
                        if (result.Target == QueryContext.ClauseKind.ColumnItemList)
                            result.CurrentColumn.Suffix = JoinTokens(node[0].Data);
                        return;
                    case QueryContext.StatementKind.Set:
                        result.CurrentEntry.AppendLiteral(JoinTokens(node[0].Data));
                        return;
                }
                return;

            // In a WHERE clause only the last part of the dotted name goes into Notes. For
            // "t.col", Notes receives "col".
            case SqlParseSymbol.Value:
                if (result.Origin != QueryContext.StatementKind.Select)
                    return;

                if (result.Target == QueryContext.ClauseKind.ColumnItemList)
                {
                    ReadProjection(node[0].Data, result.CurrentColumn);
                }
                else if (result.Target == QueryContext.ClauseKind.WhereClause)
                {
                    SplitName((ParseNode)node[0].Data, out _, out _, out string column);
                    result.Notes.Add(column);
                }
                return;

            // In an assignment, another variable's text is appended to the one being built. A
            // self-reference such as SET @s = @s + ' x' is skipped by the reference comparison, so
            // only ' x' is appended.
            case SqlParseSymbol.Value2:
                switch (result.Origin)
                {
                    case QueryContext.StatementKind.Select:
                        TranslateValue(node, result);
                        return;
                    case QueryContext.StatementKind.Declare:
                        return;
                    case QueryContext.StatementKind.Set:
                        {
                            LiteralBuilder literal = result.FindEntry(JoinTokens(node[0].Data));
                            if (literal != null && (object)literal != (object)result.CurrentEntry)
                                result.CurrentEntry.AppendLiteral(literal.Text);
                            return;
                        }
                }
                return;

            case SqlParseSymbol.Value3:
                if (result.Origin == QueryContext.StatementKind.Select)
                    TranslateValue(node, result);
                return;

            // Only the cast operand is walked; the target type is ignored.
            case SqlParseSymbol.Functioncall_Cast_Lparen_As_Rparen:
                Translate(node[2].Data, result);
                return;

            case SqlParseSymbol.Functioncall_Convert_Lparen_Comma_Rparen:
            case SqlParseSymbol.Functioncall_Convert_Lparen_Comma_Comma_Integerliteral_Rparen:
                Translate(node[4].Data, result);
                return;

            // Only COALESCE arguments are walked; other functions called with parentheses are
            // skipped entirely. Notes is cleared first, so just this call's WHERE operands are
            // collected. With Notes ["x", "y"], Parameters["x"] becomes "y", and an existing key
            // is overwritten. Outside a WHERE clause nothing is added to Notes, so nothing is
            // recorded.
            case SqlParseSymbol.Functioncall_Lparen_Rparen2:
                {
                    string name = JoinTokens(node[0].Data);
                    if (!string.Equals(name, "COALESCE", StringComparison.OrdinalIgnoreCase))
                        return;

                    result.Notes.Clear();
                    TranslateChildren(node, result);
                    if (result.Notes.Count > 1 && !string.IsNullOrEmpty(result.Notes[0]))
                        result.Parameters[result.Notes[0]] = result.Notes[1];
                    return;
                }
        }

        TranslateUnhandled(node, result);
    }

    /// <summary>
    /// A column-list value fills the current projection; a WHERE value adds the space-joined text
    /// of its first child to Notes. In any other clause nothing is recorded.
    /// </summary>
    static void TranslateValue(ParseNode node, ParseResult result)
    {
        if (result.Target == QueryContext.ClauseKind.ColumnItemList)
        {
            ReadProjection(node, result.CurrentColumn);
        }
        else if (result.Target == QueryContext.ClauseKind.WhereClause)
        {
            result.Notes.Add(JoinTokens(node[0].Data));
        }
    }

    /// <summary>
    /// Outside a WHERE clause, an unhandled rule's node.ToString() text is appended to the result
    /// as one line. Inside WHERE, the walk continues into its children so that COALESCE and value
    /// notes are still collected.
    /// </summary>
    static void TranslateUnhandled(ParseNode node, ParseResult result)
    {
        if (result.Target != QueryContext.ClauseKind.WhereClause)
        {
            result.AppendLine(node.ToString());
            return;
        }
        TranslateChildren(node, result);
    }

    /// <summary>
    /// Terminal children such as keywords and punctuation are skipped; only nonterminals are
    /// dispatched.
    /// </summary>
    static void TranslateChildren(ParseNode node, ParseResult result)
    {
        for( int i = 0 ; i < node.Count; ++i )
        {
            if (node[i].Type == ParseSymbolKind.Nonterminal)
                Translate(node[i].Data, result);
        }
    }

    static string JoinTokens( object node )
    {
       return JoinTokens((ParseNode)node);
    }

    /// <summary>
    /// Flattens the subtree left to right and joins the terminals with single spaces, so a name
    /// written dbo.t comes back as "dbo . t".
    /// </summary>
    static string JoinTokens( ParseNode node )
    {
        var tokens = new List<string>();
        CollectTokens(node, tokens);
        return string.Join(" ", tokens );
    }

    static string LastToken( object node )
    {
        return LastToken((ParseNode)node);
    }

    /// <summary>
    /// 0 tokens give null, and 1 or 2 tokens give the unquoted last one. With 3 or more tokens, all
    /// of them are concatenated with no separator and not unquoted, so ["a", ".", "b"] yields
    /// "a.b".
    /// </summary>
    static string LastToken( ParseNode node )
    {
        var tokens = new List<string>();
        CollectTokens(node, tokens);

        switch ( tokens.Count ) {
            case 0: return null;
            case 1: return Unquote( tokens[0] );
            case 2: return Unquote( tokens[1] );
        }
        return string.Join("",tokens );
    }

    static void ReadReference( object node, ColumnRef reference )
    {
        ReadReference((ParseNode)node, reference);
    }

    static void ReadReference( ParseNode node, ColumnRef reference )
    {
        string table = null;
        string column = null;
        ReadReference(node, ref table, ref column);
        reference.Table = table;
        reference.Column = column;
    }

    /// <summary>
    /// Dot tokens are dropped first. One part is a column, two parts are table and column, and
    /// three parts drop the first. Any other count leaves both refs unchanged.
    /// </summary>
    static void ReadReference( ParseNode node, ref string table, ref string column )
    {
        var parts = new List<string>();
        CollectNameTokens(node, parts);

        switch ( parts.Count ) {
            case 1:
                column = Unquote(parts[0]);
                return;
            case 2:
                table = Unquote(parts[0]);
                column = Unquote(parts[1]);
                return;
            case 3:
                table = Unquote(parts[1]);
                column = Unquote(parts[2]);
                return;
        }
    }

    static void ReadProjection( object node, ProjectionItem item )
    {
        ReadProjection((ParseNode)node, item);
    }

    /// <summary>
    /// The first name seen fills the item. Every later name inside the same column is compared with
    /// it, ignoring case, and any difference marks the item as an expression. For "a + b", RawName
    /// becomes "a" and then "b" sets IsExpression; for "a + a" it stays false.
    /// </summary>
    static void ReadProjection( ParseNode node, ProjectionItem item )
    {
        string definition, owner, rawName;

        if (item == null)
            return;

        if (!string.IsNullOrEmpty(item.Owner) || !string.IsNullOrEmpty(item.RawName))
        {
            SplitName(node, out definition, out owner, out rawName);
            if (!string.Equals(item.RawName, rawName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(item.Owner, owner, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(item.Definition, definition, StringComparison.OrdinalIgnoreCase))
            {
                item.IsExpression = true;
            }
            return;
        }

        SplitName(node, out definition, out owner, out rawName);
        item.Definition = definition;
        item.Owner = owner;
        item.RawName = rawName;
    }

    /// <summary>
    /// Dot tokens are dropped, and the parts map to name, owner.name or definition.owner.name. For
    /// "db.dbo.t" this gives definition "db", owner "dbo" and name "t". Zero parts, or more than
    /// three, set all three outputs to null.
    /// </summary>
    static void SplitName( ParseNode node, out string definition, out string owner, out string name )
    {
        var parts = new List<string>();
        CollectNameTokens(node, parts);

        switch ( parts.Count ) {
            case 1:
                definition = null;
                owner = null;
                name = Unquote(parts[0]);
                return;
            case 2:
                definition = null;
                owner = Unquote(parts[0]);
                name = Unquote(parts[1]);
                return;
            case 3:
                definition = Unquote(parts[0]);
                owner = Unquote(parts[1]);
                name = Unquote(parts[2]);
                return;
        }
        definition = null;
        owner = null;
        name = null;
    }

    static string Unquote( string name )
    {
        return TypeNameUnescaper.Unescape(name);
    }

    static void CollectNameTokens( ParseNode node, IList<string> tokens)
    {
        string text;
        for( int i = 0 ; i < node.Count ; ++i )
        {
            // Only terminal data that is exactly "." is skipped. A nonterminal's data is not a
            // string, so it always reaches the recursion below.
            if( (text = node[i].Data as string) != null
                && text == ".")
                continue;

            if (node[i].Type == ParseSymbolKind.Nonterminal)
                CollectNameTokens((ParseNode)node[i].Data, tokens);
            else
                tokens.Add((string)node[i].Data);
        }
    }

    /// <summary>
    /// Terminal data is cast to string and nonterminal data to ParseNode, so any other data type
    /// throws InvalidCastException.
    /// </summary>
    static void CollectTokens(ParseNode node, IList<string> tokens)
    {
        for( int i = 0 ; i < node.Count ; ++i )
        {
            if (node[i].Type == ParseSymbolKind.Nonterminal)
                CollectTokens((ParseNode)node[i].Data, tokens);
            else
                tokens.Add((string)node[i].Data);
        }
    }
}
