/// <summary>
/// Runs a table-driven parser over source text and reports either the resulting tree or an error
/// message. TryParse drives the loop: it restarts the parser, opens a StringReader and calls Parse
/// until it gets an accept or an error, building messages with one-based line and column numbers.
/// Most other members carry Conditional("DEBUG"), so their calls, including argument evaluation,
/// are removed from builds without DEBUG. ExecuteParse passes the tree to each action on success or
/// prints the message. The private constructor keeps the class from being instantiated.
/// </summary>
internal sealed class ParserHelper {
    private ParserHelper() {
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void LogDebug(string category, string message) {
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void TraceFile(string path, string grammar, System.Action<ParseNode>[] actions) {
        string source = System.IO.File.ReadAllText(path);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void ExecuteScript(string source, string grammar, System.Action<ParseNode>[] actions) {
        ParseOptions parser = new ParseOptions();
        parser.LoadTables(grammar);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void TraceFileWithParser(string path, ParseOptions parser, System.Action<ParseNode>[] actions) {
        string source = System.IO.File.ReadAllText(path);
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void ExecuteParse(string source, ParseOptions parser, System.Action<ParseNode>[] actions) {
        // Both start null and are filled by TryParse through ref.
        string message = null;
        ParseNode tree = null;
        if (TryParse(source, parser, ref tree, ref message)) {
            // Every action receives the same tree, in array order.
            foreach (System.Action<ParseNode> action in actions) {
                action.Invoke(tree);
            }
        } else {
            System.Console.WriteLine(message);
        }
    }

    /// <summary>
    /// A null parser is reported through message instead of throwing. Passing false allows one
    /// retry on a group error.
    /// </summary>
    internal static bool TryParse(string source, ParseOptions parser, ref ParseNode tree, ref string message) {
        if (parser == null) {
            message = "Parser is Nothing";
            return false;
        }

        return TryParse(source, parser, ref tree, ref message, false);
    }

    private static bool TryParse(string source, ParseOptions parser, ref ParseNode tree, ref string message, bool retried) {
        // Resetting tree means a failed parse returns false even if the caller passed in a tree.
        tree = null;
        System.IO.TextReader reader = new System.IO.StringReader(source);
        try {
            // Restarting before Open stops state from an earlier parse on the same parser instance
            // carrying into this one.
            parser.Restart();
            parser.Open(reader);
            parser.TrimReductions = false;
            bool done = false;
            while (!done) {
                ParserMessageKind response = parser.Parse();
                switch (response) {
                // Token and reduction steps need no handling; the loop just keeps calling Parse.
                case ParserMessageKind.TokenRead:
                    break;
                case ParserMessageKind.Reduction:
                    break;
                case ParserMessageKind.Accept:
                    tree = (ParseNode)parser.CurrentReduction;
                    done = true;
                    break;
                case ParserMessageKind.NotLoadedError:
                    message = "Tables not loaded";
                    done = true;
                    break;
                case ParserMessageKind.LexicalError:
                    // The parser's position is zero-based, so one is added for display.
                    message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Lexical Error:{0}Position: {1},{2}{0}Read:{3}{0}", System.Environment.NewLine, parser.CurrentPosition().Line + 1, parser.CurrentPosition().Column + 1, parser.CurrentToken().Data.ToString());
                    done = true;
                    break;
                case ParserMessageKind.SyntaxError:
                    message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Syntax Error:{0}Position: {1},{2}{0}Read:{3}{0}Expecting: {4}{0}Rule: {5}{0}", System.Environment.NewLine, parser.CurrentPosition().Line + 1, parser.CurrentPosition().Column + 1, parser.CurrentToken().Data.ToString(), parser.ExpectedSymbols().Text(), parser.CurrentReduction?.ToString());
                    done = true;
                    break;
                // On the first group error the whole source is parsed again with a newline
                // appended; that nested call sets tree and message, and its outcome becomes this
                // call's result. A second group error reports an unexpected end of file.
                case ParserMessageKind.GroupError:
                    if (!retried) {
                        TryParse(source + System.Environment.NewLine, parser, ref tree, ref message, true);
                    } else {
                        message = "Unexpected end of file";
                    }

                    done = true;
                    break;
                // Leaves message as it is, so the caller gets false without a new message.
                case ParserMessageKind.InternalError:
                    done = true;
                    break;
                }
            }
        } finally {
            // The reader is closed even when Parse throws.
            reader.Close();
        }

        // Success is judged only by whether an Accept produced a tree.
        return tree != null;
    }

    internal static void PrintMessage(ParseNode node) {
        string text = null;
        if (!string.IsNullOrEmpty(text)) {
            System.Console.WriteLine(text);
        }
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void DumpTree(ParseNode node, ref string text) {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.AppendLine("+-" + node.Parent.Text(false));
        text = builder.ToString();
    }

    [System.Diagnostics.Conditional("DEBUG")]
    internal static void AppendNodes(ref System.Text.StringBuilder builder, ParseNode node, int depth) {
        System.Text.StringBuilder indent = new System.Text.StringBuilder();
        for (int level = 1; level <= depth; level++) {
            indent.Append("| ");
        }

        indent.Append("+-");
        string prefix = indent.ToString();
        for (int index = 0; index < node.Count; index++) {
            ParseSymbolKind kind = node[index].Type;
            if (kind == ParseSymbolKind.Nonterminal) {
                ParseNode child = (ParseNode)node[index].Data;
                builder.Append(prefix);
                builder.AppendLine(child.Parent.Text(false));
            } else {
                builder.Append(prefix);
                builder.AppendLine(node[index].Data.ToString());
            }
        }
    }
}
