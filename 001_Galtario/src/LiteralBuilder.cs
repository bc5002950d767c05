using System;
using System.Diagnostics;
using System.Text;

[DebuggerDisplay("{Name}")]
internal class LiteralBuilder
{
    string name;
    internal string Name
    {
        get { return name; }
        set { name = value; }
    }

    internal string Text
    {
        get { return builder.ToString(); }
    }

    /// <summary>
    /// Strips one pair of quotes from '...' or N'...' and turns doubled quotes into one; other text
    /// is appended unchanged.
    /// </summary>
    internal void AppendLiteral(string x)
    {
        if (string.IsNullOrEmpty(x))
            return;

        if (x.StartsWith("'", StringComparison.Ordinal))
        {
            // A lone "'" has length 1 and is appended as is.
            if (x.Length > 1 && x.EndsWith("'", StringComparison.Ordinal))
                x = x.Substring(1, x.Length - 2).Replace("''", "'");
        }
        else if (x.StartsWith("N'", StringComparison.Ordinal))
        {
            // Length above 2 keeps "N'" from matching its own opening quote.
            if (x.Length > 2 && x.EndsWith("'", StringComparison.Ordinal))
                x = x.Substring(2, x.Length - 3).Replace("''", "'");
        }
        builder.Append(x);
    }

    private readonly StringBuilder builder = new StringBuilder();
}
