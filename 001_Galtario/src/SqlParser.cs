/*
 * Pulls facts out of SQL command texts by heuristic passes rather than a full grammar. It finds
 * the object a statement targets and its kind, the literal values bound in WHERE filters or call
 * arguments, the selected field names and aliases, the parameter markers and their positions, and
 * whether a text writes data. Most entry points run the text through a new Tokenizer and walk the
 * token list with an index, using Tokenizer.ReadQualifiedName to read a name,
 * Tokenizer.SkipQualifiedName to step past it and SkipParentheses to jump over bracketed groups.
 * The parameter methods use regular expressions instead, and ReadParameterValues lines a command
 * text up against a format with markers to recover the values put in their place. The
 * null-comparison methods rewrite text directly, judging by single-quote parity whether a spot
 * lies inside a literal, and every method is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Provides parsing of SQL command texts.</summary>
internal sealed class SqlParser
{
    /// <summary>
    /// Private so no instance is ever made; every member is static.
    /// </summary>
    private SqlParser()
    {
    }

    #region Command type
    /// <summary>Gets the procedure-table name corresponding to the input SQL statement.</summary>
    /// <param name="commandText">The input SQL statement.</param>
    /// <returns>The procedure-table name corresponding to the input SQL statement.</returns>
    public static string ParseCommandType(string commandText)
    {
        string type = null;
        return ParseCommandType(commandText, ref type);
    }

    /// <summary>Gets the procedure-table name corresponding to the input SQL statement.</summary>
    /// <param name="commandText">The input SQL statement.</param>
    /// <param name="type">The procedure-table type.</param>
    /// <returns>The procedure-table name corresponding to the input SQL statement.</returns>
    public static string ParseCommandType(string commandText, ref string type)
    {
        IList<string> tokens = null;
        return ParseCommandType(commandText, ref type, ref tokens);
    }

    /// <summary>Gets the procedure-table name corresponding to the input SQL statement.</summary>
    /// <param name="commandText">The input SQL statement.</param>
    /// <param name="type">The procedure-table type.</param>
    /// <param name="tokens">The tokens of the statement.</param>
    /// <returns>The procedure-table name corresponding to the input SQL statement.</returns>
    public static string ParseCommandType(string commandText, ref string type, ref IList<string> tokens)
    {
        if (string.IsNullOrEmpty(commandText))
            return null;
        // An HTTP URL is not tokenized. The result is the text before the first "?", which drops
        // the query string, or the whole text when there is no "?".
        if (UrlTemplate.IsHttpUrl(commandText))
        {
            type = "HTTP";
            int query = commandText.IndexOf("?", StringComparison.Ordinal);
            if (query < 0)
                return commandText;
            return commandText.Substring(0, query);
        }
        var tokenizer = new Tokenizer();
        tokens = tokenizer.Tokenize(commandText);
        if (tokens.Count == 0)
            return null;
        string name = null;
        switch (tokens[0].ToUpperInvariant())
        {
            case "SELECT":
                // Four tokens is the least that can hold a column, FROM and a source, as in SELECT
                // a FROM t; shorter selects give null.
                if (tokens.Count <= 3)
                    return null;
                // VIEW is set first so ParseSelectSource can change it to FUNCTION. Unless the
                // returned name is itself an HTTP URL, it is passed through
                // TypeNameHelper.QuoteLeadingSegment with the tokenizer's quote character.
                type = "VIEW";
                name = ParseSelectSource(tokens, ref type);
                if (name != null && !UrlTemplate.IsHttpUrl(name))
                    name = TypeNameHelper.QuoteLeadingSegment(name, tokenizer.QuoteChar);
                return name;
            case "CALL":
                name = Tokenizer.ReadQualifiedName(tokens, 1);
                type = "PROCEDURE";
                return name;
            case "EXEC":
            case "EXECUTE":
                name = Tokenizer.ReadQualifiedName(tokens, 1);
                type = "PROCEDURE";
                return name;
            case "BEGIN":
                name = Tokenizer.ReadQualifiedName(tokens, 1);
                type = "PROCEDURE";
                return name;
            // ODBC escape form "{ CALL name(...) }": only CALL as the second token is accepted,
            // and the name is read from the third.
            case "{":
                if (tokens[1].ToUpperInvariant() != "CALL")
                    return null;
                name = Tokenizer.ReadQualifiedName(tokens, 2);
                type = "PROCEDURE";
                return name;
            case "INSERT":
                name = Tokenizer.ReadQualifiedName(tokens, 1);
                // When the first name read is the keyword INTO, the real target follows it, so
                // INSERT t and INSERT INTO t both yield t; DELETE does the same with FROM.
                if (string.Equals(name, "INTO", StringComparison.OrdinalIgnoreCase))
                    name = Tokenizer.ReadQualifiedName(tokens, 2);
                type = "INSERT";
                return name;
            case "UPDATE":
                name = Tokenizer.ReadQualifiedName(tokens, 1);
                type = "UPDATE";
                return name;
            case "DELETE":
                name = Tokenizer.ReadQualifiedName(tokens, 1);
                if (string.Equals(name, "FROM", StringComparison.OrdinalIgnoreCase))
                    name = Tokenizer.ReadQualifiedName(tokens, 2);
                type = "DELETE";
                return name;
            // A DECLARE batch is reported as code with no object name.
            case "DECLARE":
                type = "CODE";
                return null;
            default:
                // Any other first token is tried as a bare source through TryReadSource. Failing
                // that, a qualified name is read, and VIEW is returned only when that name equals
                // the whole trimmed text.
                if (TryReadSource(tokens, 0, ref name))
                {
                    type = "VIEW";
                    return name;
                }
                name = Tokenizer.ReadQualifiedName(tokens, 0);
                if (string.Equals(commandText.Trim(), name))
                {
                    type = "VIEW";
                    return name;
                }
                return null;
        }
    }

    /// <summary>
    /// Walks the whole select as a small state machine: 0 is the select list, 1 follows the
    /// top-level FROM, 2 follows WHERE and 3 follows GROUP or ORDER. depth counts open parentheses
    /// so FROM, WHERE and commas inside subqueries or calls are ignored. The result is null when
    /// there is no top-level FROM, more than one source, a derived table, or any JOIN or UNION
    /// token.
    /// </summary>
    private static string ParseSelectSource(IList<string> tokens, ref string type)
    {
        int state = 0;
        int depth = 0;
        // columns counts top-level commas of the select list plus one. functionCall marks a
        // parenthesis opened while still in the first column. Together they detect a lone function
        // call against a dummy table.
        int columns = 1;
        bool functionCall = false;
        string name = null;
        for (int index = 0; index < tokens.Count; index++)
        {
            string token = tokens[index].ToUpperInvariant();
            switch (token)
            {
                case "CAST":
                case "CONVERT":
                case "DATEADD":
                case "MIDNIGHT_SECONDS":
                case "RAWTOHEX":
                case "STASTEXT":
                case "TIME_TO_SEC":
                case "VARCHAR_FORMAT":
                    // These functions' argument lists are skipped whole, so no comma, AS or FROM
                    // inside them changes depth, columns or state, and their parentheses never set
                    // functionCall. SkipParentheses returns the index past the closing
                    // parenthesis, and one is taken off because the loop adds it back.
                    if (index + 1 < tokens.Count && tokens[index + 1] == "(")
                        index = SkipParentheses(tokens, index + 1) - 1;
                    break;
                case "(":
                    if (state == 0 && depth == 0 && columns == 1)
                        functionCall = true;
                    depth++;
                    break;
                case ")":
                    depth--;
                    break;
                // A top-level comma in the select list adds a column, but one after FROM means a
                // second source, which cannot be reduced to one name.
                case ",":
                    if (depth > 0)
                        break;
                    if (state == 0)
                        columns++;
                    else if (state == 1)
                        return null;
                    break;
                case "FROM":
                    if (depth > 0)
                        break;
                    // Only one top-level FROM is allowed. FROM as the last token, or followed by
                    // "(" for a derived table, gives null.
                    if (state != 0)
                        return null;
                    if (index + 1 == tokens.Count)
                        return null;
                    if (tokens[index + 1] == "(")
                        return null;
                    state = 1;
                    // FROM TABLE(name(args)) selects from a table function. The name is read past
                    // TABLE and its opening parenthesis, and the function's own argument list is
                    // skipped.
                    if (string.Equals(tokens[index + 1], "TABLE", StringComparison.OrdinalIgnoreCase))
                    {
                        type = "FUNCTION";
                        name = Tokenizer.ReadQualifiedName(tokens, index + 3);
                        index = Tokenizer.SkipQualifiedName(tokens, index + 3);
                        // The index is left on the closing parenthesis of TABLE(...), so the loop
                        // moves past it.
                        if (index < tokens.Count && tokens[index] == "(")
                            index = SkipParentheses(tokens, index);
                        break;
                    }
                    // A source that is the last token, a split URL or a list of tokens ending in
                    // "$'" is returned at once.
                    if (TryReadSource(tokens, index + 1, ref name))
                        return name;
                    name = Tokenizer.ReadQualifiedName(tokens, index + 1);
                    // A "(" right after the source's first token marks a function used as the
                    // source. index is then set to the name's last token so the loop resumes after
                    // it.
                    if (index + 2 < tokens.Count && tokens[index + 2] == "(")
                        type = "FUNCTION";
                    index = Tokenizer.SkipQualifiedName(tokens, index + 1) - 1;
                    break;
                case "JOIN":
                    return null;
                case "UNION":
                    return null;
                // Leaving state 1 keeps commas in WHERE, GROUP BY or ORDER BY lists from being
                // read as extra sources, while a later top-level FROM still gives null.
                case "WHERE":
                    if (depth == 0)
                        state = 2;
                    break;
                case "GROUP":
                case "ORDER":
                    if (depth == 0)
                        state = 3;
                    break;
            }
        }
        if (state == 0)
            return null;
        // One column that opened a parenthesis, selected from SYSIBM.SYSDUMMY1 or DUAL, is read as
        // a scalar call. The qualified name starting at token 1 is returned as FUNCTION, so SELECT
        // f(1) FROM DUAL gives the name read at f.
        if (columns == 1 && functionCall && (string.Equals(name, "SYSIBM.SYSDUMMY1", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "DUAL", StringComparison.OrdinalIgnoreCase)))
        {
            type = "FUNCTION";
            return Tokenizer.ReadQualifiedName(tokens, 1);
        }
        return name;
    }

    /// <summary>
    /// Recognises three forms that ReadQualifiedName would not read whole, returning true with name
    /// set. These are the last token alone, an http: or https: token followed by two "/" tokens, or
    /// a comma list whose tokens before each comma end in "$'". The caller keeps index within the
    /// list; any token after it is read without a check.
    /// </summary>
    private static bool TryReadSource(IList<string> tokens, int index, ref string name)
    {
        if (index == tokens.Count - 1)
        {
            name = tokens[index];
            return true;
        }
        if (tokens[index] == "https:" || tokens[index] == "http:")
        {
            if (tokens.Count > index + 2 && tokens[index + 1] == "/" && tokens[index + 2] == "/")
            {
                name = JoinTokens(tokens, index);
                return true;
            }
            return false;
        }
        if (tokens[index + 1] == ",")
        {
            // sheets starts from the first token and is re-checked at each later comma against the
            // token before it. One token without the "$'" ending ends the scan with false, and the
            // token after the last comma is never checked.
            bool sheets = tokens[index].EndsWith("$'", StringComparison.Ordinal);
            int position = index + 2;
            while (sheets && position < tokens.Count)
            {
                if (tokens[position] == ",")
                    sheets = tokens[position - 1].EndsWith("$'", StringComparison.Ordinal);
                position++;
            }
            if (sheets)
            {
                name = JoinTokens(tokens, index);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Concatenates every token from index to the end with no separator, so spacing is lost: "a",
    /// ",", "b" becomes a,b.
    /// </summary>
    private static string JoinTokens(IList<string> tokens, int index)
    {
        var builder = new StringBuilder();
        for (int position = index; position < tokens.Count; position++)
            builder.Append(tokens[position]);
        return builder.ToString();
    }

    /// <summary>
    /// Expects index on an opening parenthesis and returns the index just past its match. For ( a (
    /// b ) ) c from 0 it returns 6, the position of c. With no match it returns the token count.
    /// </summary>
    private static int SkipParentheses(IList<string> tokens, int index)
    {
        int depth = 0;
        while (index < tokens.Count)
        {
            if (tokens[index] == "(")
            {
                depth++;
            }
            else if (tokens[index] == ")")
            {
                depth--;
                if (depth <= 0)
                    return index + 1;
            }
            index++;
        }
        return index;
    }

    /// <summary>Gets the path of the file that a file-based table command addresses.</summary>
    /// <param name="providerName">The provider name.</param>
    /// <param name="connectionString">The connection string.</param>
    /// <param name="commandText">The command text.</param>
    /// <returns>The file path, or <see langword="null"/>.</returns>
    internal static string ResolveFilePath(string providerName, string connectionString, string commandText)
    {
        if (string.IsNullOrEmpty(commandText))
            return null;
        if (string.IsNullOrEmpty(providerName) || string.IsNullOrEmpty(connectionString))
            return null;
        if (providerName.IndexOf("Odbc", StringComparison.OrdinalIgnoreCase) < 0 && connectionString.IndexOf("ACE.OLEDB", StringComparison.OrdinalIgnoreCase) <= 0)
            return null;
        if (connectionString.IndexOf(".csv", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        string folder = ConnectionStringParser.GetFilePath(connectionString);
        if (string.IsNullOrEmpty(folder))
            return null;
        // A trailing backslash is dropped before Path.Combine joins the folder with the table name
        // that TypeNameHelper.Unquote returns.
        if (folder.EndsWith("\\", StringComparison.Ordinal))
            folder = folder.Substring(0, folder.Length - 1);
        string type = null;
        string table = ParseCommandType(commandText, ref type);
        if (string.IsNullOrEmpty(table))
            return null;
        if (type == "VIEW")
        {
            // Line breaks and tabs become spaces and a space is prepended, so " * " finds a star
            // standing alone as a word; without one the result is null.
            string text = " " + commandText.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            if (text.IndexOf(" * ", StringComparison.Ordinal) <= 0)
                return null;
            int index = -1;
            // index keeps the position of the first clause found, or -1 when none is. So WHERE,
            // GROUP or ORDER followed by a space, in any case and anywhere in the text, makes the
            // result null.
            foreach (string clause in new[] { "WHERE ", "GROUP ", "ORDER " })
            {
                index = text.IndexOf(clause, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                    break;
            }
            if (index >= 0)
                return null;
        }
        else if (type != "INSERT" && type != "UPDATE" && type != "DELETE")
        {
            return null;
        }
        return Path.Combine(folder, TypeNameHelper.Unquote(table));
    }
    #endregion

    #region Values
    /// <summary>Assigns values corresponding to input fields to the dictionary.</summary>
    /// <param name="commandText">The input command text.</param>
    /// <param name="values">The dictionary of values.</param>
    public static void ParseStatement(string commandText, IDictionary<string, string> values)
    {
        if (values == null)
            throw new ArgumentNullException("values");
        if (string.IsNullOrEmpty(commandText))
            return;
        var tokenizer = new Tokenizer();
        IList<string> tokens = tokenizer.Tokenize(commandText);
        if (tokens.Count == 0)
            return;
        switch (tokens[0].ToUpperInvariant())
        {
            case "SELECT":
                ParseWhereValues(tokens, values);
                return;
            case "EXEC":
            case "EXECUTE":
                ParseArgumentValues(tokens, values);
                return;
            case "CALL":
                ParseArgumentValues(tokens, values);
                return;
            case "{":
            case "BEGIN":
                ParseArgumentValues(tokens, values);
                return;
            default:
                ParseArgumentValues(tokens, values);
                return;
        }
    }

    /// <summary>
    /// Reads AND-joined conditions after the first WHERE token, keyed by the column name passed
    /// through TypeNameHelper.GetTableName. For WHERE a = 1 AND b &gt;= 2 AND c IN (3, 4), a maps
    /// to 1, b to &gt;=2 and c to (3,4). Reading stops at the first form it does not know, keeping
    /// what was stored.
    /// </summary>
    private static void ParseWhereValues(IList<string> tokens, IDictionary<string, string> values)
    {
        int index = 0;
        for (int position = 0; position < tokens.Count; position++)
        {
            if (tokens[position].Length == 5 && tokens[position].ToUpperInvariant() == "WHERE")
            {
                index = position + 1;
                break;
            }
        }
        // index stays 0 only when there is no WHERE, since token 0 is SELECT. The select is then
        // read for function-call arguments, and values holding "::" casts or ":=" assignments are
        // split.
        if (index == 0)
        {
            ParseArgumentValues(tokens, values);
            SplitTypedValues(values);
            return;
        }
        while (index < tokens.Count)
        {
            string key = TypeNameHelper.GetTableName(Tokenizer.ReadQualifiedName(tokens, index));
            index = Tokenizer.SkipQualifiedName(tokens, index);
            // A column needs an operator and at least one token after it, or reading stops.
            if (index + 1 >= tokens.Count)
                return;
            string comparison = tokens[index];
            switch (comparison)
            {
                case "=":
                    values[key] = tokens[index + 1];
                    index += 2;
                    break;
                case "<":
                case ">":
                case "<=":
                case ">=":
                case "!=":
                case "<>":
                    values[key] = tokens[index] + tokens[index + 1];
                    index += 2;
                    break;
                default:
                    switch (comparison.ToUpperInvariant())
                    {
                        // Only IS NULL is kept, storing the NULL token as written; IS NOT NULL or
                        // anything else after IS stops the reading.
                        case "IS":
                            if (tokens[index + 1].ToUpperInvariant() != "NULL")
                                return;
                            values[key] = tokens[index + 1];
                            index += 2;
                            break;
                        case "IN":
                            if (tokens[index + 1] != "(")
                                return;
                            // Tokens are joined up to and including the first ")" without spaces,
                            // so IN (1, 2) is stored as (1,2).
                            var builder = new StringBuilder("(");
                            int position = index + 2;
                            for (; position < tokens.Count; position++)
                            {
                                builder.Append(tokens[position]);
                                if (tokens[position] == ")")
                                    break;
                            }
                            values[key] = builder.ToString();
                            index = position + 1;
                            break;
                        case "BETWEEN":
                            values[key] = tokens[index + 1];
                            // Steps over BETWEEN, the lower bound, AND and the upper bound, four
                            // tokens, landing on the next conjunction; only the lower bound is
                            // stored.
                            index += 4;
                            break;
                        default:
                            return;
                    }
                    break;
            }
            if (index >= tokens.Count)
                return;
            string conjunction = tokens[index].ToUpperInvariant();
            // With OR the gathered pairs need not all hold at once, so everything in values is
            // discarded, entries present before the call included.
            if (conjunction == "OR")
            {
                values.Clear();
                return;
            }
            // Any token other than AND, such as ORDER or GROUP, ends the filter.
            if (conjunction != "AND")
                return;
            index++;
        }
    }

    private static void ParseArgumentValues(IList<string> tokens, IDictionary<string, string> values)
    {
        string command = tokens[0].ToUpperInvariant();
        int index;
        if (command == "EXEC" || command == "EXECUTE" || command == "CALL" || command == "BEGIN")
        {
            index = Tokenizer.SkipQualifiedName(tokens, 1);
        }
        else if (command == "{")
        {
            index = 1;
            while (index < tokens.Count && !string.Equals(tokens[index], "CALL", StringComparison.OrdinalIgnoreCase))
                index++;
            if (index >= tokens.Count)
                return;
            index = Tokenizer.SkipQualifiedName(tokens, index + 1);
        }
        else if (command == "SELECT")
        {
            // For a select, the first "(" opens a function's arguments, unless it follows TABLE.
            // In that case the next "(", the one of the function inside TABLE(...), is used. With
            // no "(" index reaches the end and nothing is read.
            index = 1;
            while (index < tokens.Count && tokens[index] != "(")
                index++;
            if (index < tokens.Count && string.Equals(tokens[index - 1], "TABLE", StringComparison.OrdinalIgnoreCase))
            {
                index++;
                while (index < tokens.Count && tokens[index] != "(")
                    index++;
            }
        }
        else
        {
            return;
        }
        if (index < tokens.Count && tokens[index] == "(")
            index++;
        int position = 0;
        while (index < tokens.Count)
        {
            if (tokens[index] == ")")
                return;
            position++;
            if (index + 1 < tokens.Count && (tokens[index + 1] == "=>" || tokens[index + 1] == "="))
            {
                if (index + 2 >= tokens.Count)
                    return;
                values[UnquoteName(tokens[index])] = tokens[index + 2];
                index += 3;
            }
            else if (index + 5 < tokens.Count && string.Equals(tokens[index], "CAST", StringComparison.OrdinalIgnoreCase) && tokens[index + 1] == "(" && tokens[index + 5] == ")" && string.Equals(tokens[index + 3], "AS", StringComparison.OrdinalIgnoreCase))
            {
                values[position.ToString("G", CultureInfo.InvariantCulture)] = tokens[index + 2];
                index += 6;
            }
            else
            {
                values[position.ToString("G", CultureInfo.InvariantCulture)] = tokens[index];
                index++;
            }
            if (index >= tokens.Count || tokens[index] != ",")
                return;
            index++;
        }
    }

    /// <summary>
    /// A name in double quotes loses them and has doubled quotes undone, so "a""b" becomes a"b; a
    /// leading @ is dropped. An opening quote with no closing one leaves the name as is.
    /// </summary>
    private static string UnquoteName(string name)
    {
        if (name.StartsWith("\"", StringComparison.Ordinal))
        {
            if (name.EndsWith("\"", StringComparison.Ordinal))
                return name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
            return name;
        }
        if (name.StartsWith("@", StringComparison.Ordinal))
            return name.Substring(1);
        return name;
    }

    /// <summary>
    /// Loops over a copy of the pairs because entries are removed and added while looping. A "::"
    /// after the first character cuts the value there, and a ":=" after the first character rekeys
    /// the entry by the text before it. p:=5::int becomes p mapping to 5, and 5::int alone becomes
    /// 5.
    /// </summary>
    private static void SplitTypedValues(IDictionary<string, string> values)
    {
        KeyValuePair<string, string>[] pairs = values.ToArray();
        for (int index = 0; index < pairs.Length; index++)
        {
            KeyValuePair<string, string> pair = pairs[index];
            if (pair.Value == null)
                continue;
            int cast = pair.Value.IndexOf("::", StringComparison.Ordinal);
            int assignment = pair.Value.IndexOf(":=", StringComparison.Ordinal);
            string value = cast > 0 ? pair.Value.Substring(0, cast) : pair.Value;
            if (assignment > 0 && (cast < 0 || cast > assignment + 1))
            {
                values.Remove(pair.Key);
                values[pair.Value.Substring(0, assignment)] = value.Substring(assignment + 2).TrimStart();
            }
            else if (cast > 0)
            {
                values[pair.Key] = value;
            }
        }
    }
    #endregion

    #region Fields
    /// <summary>Collects the names of the selected fields.</summary>
    /// <param name="commandText">The input statement.</param>
    /// <param name="fields">The destination collection of fields.</param>
    public static void CollectFieldNames(string commandText, ICollection<string> fields)
    {
        // Tokenizes the text itself and leaves out function columns that have no alias.
        var tokenizer = new Tokenizer();
        IList<string> tokens = tokenizer.Tokenize(commandText);
        CollectFieldNames(commandText, fields, false, tokens);
    }

    /// <summary>Collects the names of the selected fields.</summary>
    /// <param name="commandText">The input statement.</param>
    /// <param name="fields">The destination collection of fields.</param>
    /// <param name="includeFunctions">Whether function columns without an alias are collected.</param>
    /// <param name="tokens">The tokens of the statement.</param>
    public static void CollectFieldNames(string commandText, ICollection<string> fields, bool includeFunctions, IList<string> tokens)
    {
        if (fields == null)
            throw new ArgumentNullException("fields");
        fields.Clear();
        if (string.IsNullOrEmpty(commandText))
            return;
        if (tokens.Count < 4)
            return;
        if (tokens[0].ToUpperInvariant() != "SELECT")
            return;
        // DISTINCT right after SELECT is stepped over; tokens starting with "--" are taken as
        // comments and skipped throughout.
        int index = tokens[1].ToUpperInvariant() == "DISTINCT" ? 2 : 1;
        while (index < tokens.Count)
        {
            if (tokens[index].StartsWith("--", StringComparison.Ordinal))
            {
                index++;
                continue;
            }
            string token = tokens[index];
            if (token == ",")
            {
                index++;
                continue;
            }
            if (string.Equals(token, "FROM", StringComparison.OrdinalIgnoreCase))
                return;
            if (token == "*")
            {
                fields.Clear();
                return;
            }
            // A bracketed group with no name before it, such as a subquery column, is skipped and
            // adds nothing.
            if (token == "(")
            {
                index = SkipParentheses(tokens, index);
                continue;
            }
            string name = TypeNameHelper.GetTableName(Tokenizer.ReadQualifiedName(tokens, index));
            index = Tokenizer.SkipQualifiedName(tokens, index);
            bool function = false;
            switch (name.ToUpperInvariant())
            {
                // For CAST the name becomes the first name inside its parentheses, the value being
                // converted, and the whole call is skipped. CAST is not flagged as a function, so
                // it is kept even without an alias.
                case "CAST":
                    if (index + 1 < tokens.Count && tokens[index] == "(")
                    {
                        name = TypeNameHelper.GetTableName(Tokenizer.ReadQualifiedName(tokens, index + 1));
                        index = SkipParentheses(tokens, index);
                    }
                    break;
                // Flagged so that, without an alias, these are added under their own function name
                // only when includeFunctions is true.
                case "CONVERT":
                case "DATEADD":
                case "MIDNIGHT_SECONDS":
                case "RAWTOHEX":
                case "STASTEXT":
                case "TIME_TO_SEC":
                case "VARCHAR_FORMAT":
                    if (index < tokens.Count && tokens[index] == "(")
                        index = SkipParentheses(tokens, index);
                    function = true;
                    break;
            }
            // A division by 86400 right after the column is stepped over so the alias check looks
            // at the token after it.
            if (index + 1 < tokens.Count && string.Equals(tokens[index], "/", StringComparison.Ordinal) && string.Equals(tokens[index + 1], "86400", StringComparison.Ordinal))
                index += 2;
            string alias = null;
            // An alias is the name after AS, or a bare name whose next token is a comma, FROM or a
            // comment. For SELECT a b, c FROM t, a is stored with alias b.
            if (index + 1 < tokens.Count && string.Equals(tokens[index], "AS", StringComparison.OrdinalIgnoreCase))
            {
                alias = TypeNameHelper.GetTableName(Tokenizer.ReadQualifiedName(tokens, index + 1));
                index = Tokenizer.SkipQualifiedName(tokens, index + 1);
            }
            else if (index + 1 < tokens.Count && tokens[index] != "," && !string.Equals(tokens[index], "FROM", StringComparison.OrdinalIgnoreCase) && !tokens[index].StartsWith("--", StringComparison.Ordinal) && (tokens[index + 1] == "," || string.Equals(tokens[index + 1], "FROM", StringComparison.OrdinalIgnoreCase) || tokens[index + 1].StartsWith("--", StringComparison.Ordinal)))
            {
                alias = TypeNameHelper.GetTableName(Tokenizer.ReadQualifiedName(tokens, index));
                index = Tokenizer.SkipQualifiedName(tokens, index);
            }
            if (alias != null)
                fields.Add(name + "\0" + alias);
            else if (!function || includeFunctions)
                fields.Add(name);
        }
    }
    #endregion

    #region Call arguments
    /// <summary>Assigns a set of mappings of parameter markers to procedure arguments.</summary>
    /// <param name="commandText">The input command text.</param>
    /// <param name="procedure">The procedure name.</param>
    /// <param name="mappings">The destination collection of mappings.</param>
    public static void ParseCallArguments(string commandText, ref string procedure, IDictionary<string, object> mappings)
    {
        if (mappings == null)
            throw new ArgumentNullException("mappings");
        if (string.IsNullOrEmpty(commandText))
            return;
        var tokenizer = new Tokenizer();
        IList<string> tokens = tokenizer.Tokenize(commandText);
        if (tokens.Count == 0)
            return;
        switch (tokens[0].ToUpperInvariant())
        {
            case "EXEC":
            case "EXECUTE":
                ParseCallMappings(tokens, ref procedure, mappings);
                return;
            case "CALL":
                ParseCallMappings(tokens, ref procedure, mappings);
                return;
            case "{":
                ParseCallMappings(tokens, ref procedure, mappings);
                return;
            case "BEGIN":
                ParseCallMappings(tokens, ref procedure, mappings);
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Markers are tokens starting with ':' or '@'. A named argument maps its marker to the
    /// unquoted name as a string, a positional one to its zero-based position as an int, unlike the
    /// one-based strings of ParseArgumentValues. CALL p(:a, x =&gt; :b) gives :a to 0 and :b to x;
    /// literals take a position but add nothing.
    /// </summary>
    private static void ParseCallMappings(IList<string> tokens, ref string procedure, IDictionary<string, object> mappings)
    {
        string command = tokens[0].ToUpperInvariant();
        int index;
        if (command == "EXEC" || command == "EXECUTE" || command == "CALL" || command == "BEGIN")
        {
            procedure = Tokenizer.ReadQualifiedName(tokens, 1);
            index = Tokenizer.SkipQualifiedName(tokens, 1);
        }
        else if (command == "{")
        {
            index = 1;
            // Here CALL is optional inside the braces, while ParseCommandType returns null without
            // it.
            if (tokens[1].ToUpperInvariant() == "CALL")
                index = 2;
            procedure = Tokenizer.ReadQualifiedName(tokens, index);
            index = Tokenizer.SkipQualifiedName(tokens, index);
        }
        else
        {
            procedure = null;
            return;
        }
        if (index < tokens.Count && tokens[index] == "(")
            index++;
        int position = 0;
        while (index < tokens.Count)
        {
            if (index + 2 < tokens.Count && (tokens[index + 1] == "=>" || tokens[index + 1] == "="))
            {
                char marker = tokens[index + 2][0];
                if (marker == ':' || marker == '@')
                    mappings[tokens[index + 2]] = UnquoteName(tokens[index]);
                index += 3;
            }
            else
            {
                char marker = tokens[index][0];
                if (marker == ':' || marker == '@')
                    mappings[tokens[index]] = position;
                index++;
            }
            position++;
            if (index >= tokens.Count || tokens[index] != ",")
                return;
            index++;
        }
    }
    #endregion

    #region Statement checks
    /// <summary>Determines whether the input statement is a select statement with a FROM clause.</summary>
    /// <param name="commandText">The input statement.</param>
    /// <returns><see langword="true"/> if the statement selects from a source; otherwise <see langword="false"/>.</returns>
    internal static bool HasFromClause(string commandText)
    {
        if (string.IsNullOrEmpty(commandText))
            return false;
        commandText = commandText.TrimStart();
        if (commandText.Length < 15)
            return false;
        if (!commandText.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            return false;
        switch (commandText[6])
        {
            case ' ':
            case '\t':
            case '\n':
            case '\r':
                return commandText.IndexOf("FROM", StringComparison.OrdinalIgnoreCase) > 0;
            default:
                return false;
        }
    }

    /// <summary>Determines whether the input statement modifies data or schema.</summary>
    /// <param name="commandText">The input statement.</param>
    /// <returns><see langword="true"/> if the statement writes; otherwise <see langword="false"/>.</returns>
    public static bool IsWriteCommand(string commandText)
    {
        if (string.IsNullOrEmpty(commandText))
            return false;
        string text = " " + commandText.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').ToUpperInvariant() + " ";
        // EXEC, EXECUTE and CALL count as writes only at the very start, whatever the procedure
        // does.
        if (text.StartsWith(" EXEC ", StringComparison.Ordinal) || text.StartsWith(" EXECUTE ", StringComparison.Ordinal) || text.StartsWith(" CALL ", StringComparison.Ordinal))
            return true;
        if (text.IndexOf(" INSERT ", StringComparison.Ordinal) >= 0 && (text.IndexOf(" VALUES(", StringComparison.Ordinal) > 0 || text.IndexOf(" VALUES (", StringComparison.Ordinal) > 0 || text.IndexOf(" VALUES ", StringComparison.Ordinal) > 0 || text.IndexOf(" SELECT ", StringComparison.Ordinal) >= 0))
            return true;
        if (text.IndexOf(" UPDATE ", StringComparison.Ordinal) >= 0 && text.IndexOf(" SET ", StringComparison.Ordinal) > 0)
            return true;
        if (text.IndexOf(" DELETE ", StringComparison.Ordinal) >= 0 && (text.IndexOf(" FROM ", StringComparison.Ordinal) > 0 || text.IndexOf(" WHERE ", StringComparison.Ordinal) > 0))
            return true;
        if (text.IndexOf(" CREATE ", StringComparison.Ordinal) >= 0 || text.IndexOf("'CREATE ", StringComparison.Ordinal) >= 0)
            return true;
        if (text.IndexOf(" DROP ", StringComparison.Ordinal) >= 0 || text.IndexOf("'DROP ", StringComparison.Ordinal) >= 0)
            return true;
        if (text.IndexOf(" ALTER ", StringComparison.Ordinal) >= 0 || text.IndexOf("'ALTER ", StringComparison.Ordinal) >= 0)
            return true;
        // LOGIN or USER as a word anywhere counts as a write.
        if (text.IndexOf(" LOGIN ", StringComparison.Ordinal) >= 0 || text.IndexOf(" USER ", StringComparison.Ordinal) >= 0)
            return true;
        return false;
    }
    #endregion

    #region Parameters
    /// <summary>Determines whether the input command text contains parameter markers.</summary>
    /// <param name="commandText">The input command text.</param>
    /// <returns><see langword="true"/> if markers are found; otherwise <see langword="false"/>.</returns>
    internal static bool HasParameterMarkers(string commandText)
    {
        // Uses the default marker patterns of MatchParameterTokens.
        return HasParameterMarkers(commandText, null);
    }

    /// <summary>Determines whether the input command text contains parameter markers.</summary>
    /// <param name="commandText">The input command text.</param>
    /// <param name="pattern">The optional marker pattern.</param>
    /// <returns><see langword="true"/> if markers are found; otherwise <see langword="false"/>.</returns>
    internal static bool HasParameterMarkers(string commandText, string pattern)
    {
        if (string.IsNullOrEmpty(commandText))
            return false;
        MatchCollection matches = MatchParameterTokens(commandText, pattern);
        return matches.Count > 0;
    }

    /// <summary>Collects the parameter names of the input command format.</summary>
    /// <param name="commandFormat">The command format.</param>
    /// <param name="pattern">The optional marker pattern.</param>
    /// <param name="parameterNames">The destination list of names.</param>
    public static void CollectParameterNames(string commandFormat, string pattern, IList<string> parameterNames)
    {
        CollectParameterNames(commandFormat, pattern, parameterNames, null);
    }

    internal static MatchCollection MatchParameterTokens(string commandText, string pattern)
    {
        var regex = new Regex(pattern ?? "[ (,>+-/*<=](@\\w+)[ ),+-/*;\\r\\n]");
        string text = commandText + " ";
        MatchCollection matches = regex.Matches(text);
        if (matches.Count > 0 || !string.IsNullOrEmpty(pattern))
            return matches;
        regex = new Regex("[ (,>+-/*<=](:\\w+)[ ),+-/*;\\r\\n:]");
        matches = regex.Matches(text);
        return matches;
    }

    internal static List<string> GetParameterNames(string commandText)
    {
        return GetParameterNames(commandText, null);
    }

    /// <summary>
    /// Returns the matched marker tokens, prefix kept, in order of first appearance, dropping
    /// repeats by case-insensitive name.
    /// </summary>
    internal static List<string> GetParameterNames(string commandText, string pattern)
    {
        if (commandText == null)
            throw new ArgumentNullException("commandText");
        var names = new List<string>();
        MatchCollection matches = MatchParameterTokens(commandText, pattern);
        if (matches.Count == 0)
            return names;
        // The first match decides trimming for all: a leading "{" means braced markers, trimmed on
        // both sides with text from "=" on ignored, so {id} and {ID=5} count once; otherwise only
        // the prefix character goes.
        char first = matches[0].Groups[1].Value[0];
        int trim = first == '{' ? 2 : 1;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in matches)
        {
            string token = match.Groups[1].Value;
            // Tokens starting with "@@" and markers right after a DECLARE keyword are skipped. The
            // lookback ends one character before the marker, dropping its leading delimiter, and
            // needs more than seven characters, the length of DECLARE.
            if (token.StartsWith("@@", StringComparison.Ordinal))
                continue;
            if (match.Groups[1].Index > 7 && commandText.Substring(0, match.Groups[1].Index - 1).TrimEnd().EndsWith("DECLARE", StringComparison.OrdinalIgnoreCase))
                continue;
            string name = token.Substring(1, token.Length - trim);
            if (first == '{')
            {
                int equals = name.IndexOf('=');
                if (equals > 0)
                    name = name.Substring(0, equals);
            }
            if (seen.Contains(name))
                continue;
            seen.Add(name);
            names.Add(token);
        }
        return names;
    }

    /// <summary>Collects the parameter names and default values of the input command format.</summary>
    /// <param name="commandFormat">The command format.</param>
    /// <param name="pattern">The optional marker pattern.</param>
    /// <param name="parameterNames">The destination list of names.</param>
    /// <param name="values">The optional destination of default values.</param>
    public static void CollectParameterNames(string commandFormat, string pattern, IList<string> parameterNames, IDictionary<string, string> values)
    {
        if (commandFormat == null)
            throw new ArgumentNullException("commandFormat");
        if (parameterNames == null)
            throw new ArgumentNullException("parameterNames");
        List<string> tokens = GetParameterNames(commandFormat, pattern);
        if (tokens.Count == 0)
            return;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (tokens[0][0] == '{')
        {
            foreach (string token in tokens)
            {
                string name = token.Substring(1, token.Length - 2);
                if (name.IndexOf('=') >= 0)
                {
                    int equals = name.IndexOf('=');
                    if (equals == name.Length - 1)
                    {
                        name = token.Substring(1, equals).TrimEnd();
                    }
                    else
                    {
                        name = token.Substring(1, equals).TrimEnd();
                        if (values != null)
                        {
                            // The default starts after the "=", two places on in the token, which
                            // also holds the opening brace.
                            equals += 2;
                            values[name] = token.Substring(equals, token.Length - equals - 1);
                        }
                    }
                }
                if (seen.Contains(name))
                    continue;
                seen.Add(name);
                parameterNames.Add(name);
            }
            return;
        }
        foreach (string token in tokens)
        {
            string name = token.Substring(1);
            if (seen.Contains(name))
                continue;
            seen.Add(name);
            parameterNames.Add(name);
        }
    }

    /// <summary>Reads the parameter values of a command text that follows a command format.</summary>
    /// <param name="commandFormat">The command format.</param>
    /// <param name="pattern">The marker pattern.</param>
    /// <param name="commandText">The command text.</param>
    /// <param name="values">The destination of values.</param>
    public static void ReadParameterValues(string commandFormat, string pattern, string commandText, IDictionary<string, string> values)
    {
        if (values == null)
            throw new ArgumentNullException("values");
        if (commandFormat == null)
            return;
        commandFormat = commandFormat.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ') + " //";
        commandText = commandText.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ') + " //";
        string format = commandFormat.Replace("  ", " ").Replace("  ", " ");
        string text = commandText.Replace("  ", " ").Replace("  ", " ");
        var regex = new Regex(pattern);
        int offset = 0;
        var markers = new List<string>();
        foreach (Match match in regex.Matches(format))
        {
            // A match wider than group 1 means the pattern takes a delimiter on each side of the
            // marker. offset 1 then keeps those delimiters in the neighbouring segments; once set,
            // it applies to every marker.
            if (!string.Equals(match.Groups[0].Value, match.Groups[1].Value))
                offset = 1;
            markers.Add(match.Groups[0].Value);
        }
        if (markers.Count == 0)
            return;
        var segments = new List<string>();
        foreach (string marker in markers)
        {
            int position = format.IndexOf(marker, StringComparison.Ordinal);
            segments.Add(format.Substring(0, position + offset));
            format = format.Substring(position + marker.Length - offset);
        }
        segments.Add(format);
        // The text must begin with the first segment or nothing is read. With pattern (@\w+),
        // format WHERE id = @id AND x = 1 and text WHERE id = 42 AND x = 1 give segments "WHERE id
        // = " and " AND x = 1 //", and id gets 42.
        if (!text.StartsWith(segments[0], StringComparison.Ordinal))
            return;
        string value = null;
        text = text.Substring(segments[0].Length);
        // text and commandText advance in step: text, with spaces shortened, locates each segment,
        // while ReadSegment takes the matching span from commandText, where one space may stand
        // for a longer run.
        ReadSegment(ref commandText, segments[0], ref value);
        for (int index = 1; index < segments.Count; index++)
        {
            int position = text.IndexOf(segments[index], StringComparison.Ordinal);
            if (position < 0)
                return;
            // The name drops the delimiters kept by offset, every @, :, { and }, and any default
            // after "=".
            string name = markers[index - 1].Substring(offset, markers[index - 1].Length - 2 * offset).Replace("@", "").Replace(":", "").Replace("{", "").Replace("}", "");
            if (name.IndexOf('=') > 0)
                name = name.Substring(0, name.IndexOf('='));
            ReadSegment(ref commandText, text.Substring(0, position), ref value);
            values[name] = value;
            ReadSegment(ref commandText, segments[index], ref value);
            text = text.Substring(position + segments[index].Length);
        }
    }

    /// <summary>
    /// Consumes from the start of text the span shaped like segment. Each space in segment swallows
    /// a whole run of spaces, possibly none, and every other character takes one character. The
    /// span goes to value and text keeps the rest: for segment "a b" and text "a   bc", value is "a
    /// b" and text is "c".
    /// </summary>
    private static void ReadSegment(ref string text, string segment, ref string value)
    {
        int position = 0;
        char[] characters = segment.ToCharArray();
        for (int index = 0; index < characters.Length; index++)
        {
            char character = characters[index];
            if (character == ' ')
            {
                while (position < text.Length && text.Substring(position, 1) == " ")
                    position++;
            }
            else
            {
                position++;
            }
        }
        value = text.Substring(0, position);
        text = text.Substring(position);
    }
    #endregion

    #region Null comparisons
    /// <summary>Replaces equality comparisons with NULL in the filter part of the statement.</summary>
    /// <param name="commandText">The input statement.</param>
    /// <returns>The statement with IS NULL comparisons.</returns>
    internal static string NormalizeNullComparisons(string commandText)
    {
        if (string.IsNullOrEmpty(commandText))
            return commandText;
        if (commandText.StartsWith("EXEC", StringComparison.OrdinalIgnoreCase))
            return commandText;
        int start = commandText.Length;
        // Each keyword is first sought in upper, lower or title case. If that hit lies inside a
        // literal, meaning an odd number of quotes precede it, later hits are sought ignoring
        // case. start keeps the earliest hit outside a literal.
        foreach (string keyword in new[] { "WHERE", "where", "Where", "FROM", "from", "From" })
        {
            int index = commandText.IndexOf(keyword, StringComparison.Ordinal);
            while (index >= 0)
            {
                int quotes = index - commandText.Substring(0, index).Replace("'", "").Length;
                if (quotes % 2 != 1)
                {
                    if (index < start)
                        start = index;
                    break;
                }
                index = commandText.IndexOf(keyword, index + 1, StringComparison.OrdinalIgnoreCase);
            }
        }
        if (start == commandText.Length)
            return ReplaceNullEquality(commandText);
        return commandText.Substring(0, start) + ReplaceNullEquality(commandText.Substring(start));
    }

    /// <summary>Replaces "= NULL" comparisons outside of literals and SET assignments with "IS NULL".</summary>
    /// <param name="commandText">The input text.</param>
    /// <returns>The rewritten text.</returns>
    internal static string ReplaceNullEquality(string commandText)
    {
        if (string.IsNullOrEmpty(commandText))
            return commandText;
        int index = commandText.IndexOf("= NULL", StringComparison.Ordinal);
        if (index < 0)
            return commandText;
        var builder = new StringBuilder();
        int start = 0;
        string[] keywords = new string[] { "WHERE", "FROM", "SELECT" };
        while (index >= 0)
        {
            builder.Append(commandText.Substring(start, index - start));
            start = index + "= NULL".Length;
            int quotes = index - commandText.Substring(0, index).Replace("'", "").Length;
            // Inside a string literal, judged by single-quote parity, or when NULL only begins a
            // longer name such as NULLIF, the text is copied unchanged.
            if (quotes % 2 == 1 || (start < commandText.Length && (char.IsLetterOrDigit(commandText[start]) || commandText[start] == '_')))
            {
                builder.Append("= NULL");
            }
            else
            {
                // LastIndexOf from index searches backward, so set is the nearest SET before the
                // match, in any case; a later WHERE, FROM or SELECT ends that assignment.
                int set = commandText.LastIndexOf("SET", index, StringComparison.OrdinalIgnoreCase);
                bool assignment = set >= 0;
                foreach (string keyword in keywords)
                {
                    if (commandText.LastIndexOf(keyword, index, StringComparison.OrdinalIgnoreCase) > set)
                    {
                        assignment = false;
                        break;
                    }
                }
                if (assignment)
                    builder.Append("= NULL");
                else
                    builder.Append("IS NULL");
            }
            index = commandText.IndexOf("= NULL", start, StringComparison.Ordinal);
        }
        // The text after the last match is copied unchanged.
        if (start < commandText.Length)
            builder.Append(commandText.Substring(start));
        return builder.ToString();
    }
    #endregion
}
