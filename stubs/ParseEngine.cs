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
    internal ParseRule cvg { get; set; }

    /// <summary>The number of child symbols.</summary>
    internal int cvt => children.Count;

    internal ParseToken this[int index] => children[index];
}

/// <summary>A symbol of the tree: a nonterminal holds a ParseNode as data, a terminal its text.</summary>
internal class ParseToken
{
    internal ParseSymbolKind cvq { get; set; }

    internal object cvn { get; set; }
}

/// <summary>A grammar rule: its index in the table and its text.</summary>
internal class ParseRule
{
    internal int cvd { get; set; }

    internal string Text { get; set; }

    internal string va(bool alwaysDelimit)
    {
        return Text;
    }
}

/// <summary>A line and column in the source text, both zero-based.</summary>
internal class ParsePosition
{
    internal int uo { get; set; }

    internal int up { get; set; }
}

/// <summary>The symbols the parser expected when it stopped.</summary>
internal class ParseSymbolList : List<string>
{
    internal string wj()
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
    internal bool cva { get; set; }

    /// <summary>The current reduction; the tree's root once the source is accepted.</summary>
    internal object cuz { get; private set; }

    /// <summary>Loads the grammar tables from a file. This stand-in has no table reader.</summary>
    internal void ud(string path)
    {
    }

    /// <summary>Loads the grammar tables from a reader. This stand-in has no table reader.</summary>
    internal void ud(BinaryReader reader)
    {
    }

    /// <summary>Whether the grammar tables are loaded.</summary>
    internal bool uj()
    {
        return false;
    }

    /// <summary>Resets the parse state.</summary>
    internal void ui()
    {
        source = null;
        cuz = null;
        current.uo = 0;
        current.up = 0;
        expected.Clear();
    }

    /// <summary>Opens the source text to parse.</summary>
    internal void to(TextReader reader)
    {
        source = reader;
    }

    /// <summary>Takes one parse step and tells what happened.</summary>
    internal ParserMessageKind un()
    {
        return ParserMessageKind.NotLoadedError;
    }

    internal ParsePosition tu()
    {
        return current;
    }

    internal ParseToken tv()
    {
        return lastToken;
    }

    internal ParseSymbolList ug()
    {
        return expected;
    }
}
