// Stand-in for the outside LALR parser engine (its parse tree and driver), whose grammar table
// sql.egt does not ship. Only the members the project calls. It holds no LALR tables and reads
// none, so tables never count as loaded and every parse step reports NotLoadedError.
using System.Collections.Generic;
using System.IO;

/// <summary>A reduced rule of the tree: the rule that was reduced and the symbols it holds.</summary>
internal class ParseNode
{
    private readonly List<ParseToken> children = new List<ParseToken>();

    /// <summary>The rule this node reduced.</summary>
    internal ParseRule Parent { get; set; }

    /// <summary>The number of child symbols.</summary>
    internal int Count => children.Count;

    internal ParseToken this[int index] => children[index];
}

/// <summary>A symbol of the tree: a nonterminal holds a ParseNode as data, a terminal its text.</summary>
internal class ParseToken
{
    internal ParseSymbolKind Type { get; set; }

    internal object Data { get; set; }
}

/// <summary>A grammar rule: its index in the table and its text.</summary>
internal class ParseRule
{
    internal int TableIndex { get; set; }

    internal string Definition { get; set; }

    internal string Text(bool alwaysDelimitTerminals)
    {
        return Definition;
    }
}

/// <summary>A line and column in the source text, both zero-based.</summary>
internal class ParsePosition
{
    internal int Line { get; set; }

    internal int Column { get; set; }
}

/// <summary>The symbols the parser expected when it stopped.</summary>
internal class ParseSymbolList : List<string>
{
    internal string Text()
    {
        return string.Join(" ", this);
    }
}

/// <summary>The parser driver: loads the grammar tables, then reads a source step by step.</summary>
internal class ParseOptions
{
    private readonly ParsePosition current = new ParsePosition();
    private readonly ParseToken lastToken = new ParseToken();
    private readonly ParseSymbolList expected = new ParseSymbolList();
    private TextReader source;

    /// <summary>Whether reductions of a single nonterminal are trimmed from the tree.</summary>
    internal bool TrimReductions { get; set; }

    /// <summary>The current reduction; the tree's root once the source is accepted.</summary>
    internal object CurrentReduction { get; private set; }

    /// <summary>Loads the grammar tables from a file. This stand-in has no table reader.</summary>
    internal void LoadTables(string path)
    {
    }

    /// <summary>Loads the grammar tables from a reader. This stand-in has no table reader.</summary>
    internal void LoadTables(BinaryReader reader)
    {
    }

    /// <summary>Whether the grammar tables are loaded.</summary>
    internal bool TablesLoaded()
    {
        return false;
    }

    /// <summary>Resets the parse state.</summary>
    internal void Restart()
    {
        source = null;
        CurrentReduction = null;
        current.Line = 0;
        current.Column = 0;
        expected.Clear();
    }

    /// <summary>Opens the source text to parse.</summary>
    internal void Open(TextReader reader)
    {
        source = reader;
    }

    /// <summary>Takes one parse step and tells what happened.</summary>
    internal ParserMessageKind Parse()
    {
        return ParserMessageKind.NotLoadedError;
    }

    internal ParsePosition CurrentPosition()
    {
        return current;
    }

    internal ParseToken CurrentToken()
    {
        return lastToken;
    }

    internal ParseSymbolList ExpectedSymbols()
    {
        return expected;
    }
}
