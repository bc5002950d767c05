/*
 * Collects SQL literal fragments into one string under a name. Each quoted fragment loses its
 * enclosing quotes and its doubled quotes before it is appended.
 */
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

    internal void AppendLiteral(string literal)
    {
        if (string.IsNullOrEmpty(literal))
            return;

        // A plain literal such as 'it''s' becomes it's, and N'x' becomes x.
        if (literal.StartsWith("'", StringComparison.Ordinal))
        {
            // The length check keeps a lone quote from being cut to a negative-length substring;
            // an unterminated fragment is appended as written.
            if (literal.Length > 1 && literal.EndsWith("'", StringComparison.Ordinal))
                literal = literal.Substring(1, literal.Length - 2).Replace("''", "'");
        }
        else if (literal.StartsWith("N'", StringComparison.Ordinal))
        {
            if (literal.Length > 2 && literal.EndsWith("'", StringComparison.Ordinal))
                literal = literal.Substring(2, literal.Length - 3).Replace("''", "'");
        }
        builder.Append(literal);
    }

    /// <summary>
    /// The one builder holds every appended fragment in order, so Text always returns the whole
    /// concatenation so far.
    /// </summary>
    private readonly StringBuilder builder = new StringBuilder();
}
