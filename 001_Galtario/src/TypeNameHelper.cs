/*
 * Parses, unquotes, quotes and rejoins dotted names of up to three parts (catalog, schema, table)
 * written with bracket, double-quote or backtick quoting, and maps punctuation to and from _xHHHH_
 * escapes. SplitAtFirstDelimiter peels off one leading segment at a time. SplitQualifiedName calls
 * it twice and unquotes each piece. The Get, Rejoin, Escape and Quote helpers all start from that
 * split and keep only schema and table. All members are static and share no state.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class TypeNameHelper
{
    private TypeNameHelper()
    {
    }

    /// <summary>
    /// Splits off the first segment of a dotted name: head gets that segment with its quotes kept,
    /// and tail gets everything after the separating dot. When the name opens with a quote, the
    /// delimiter is the closing quote plus a dot, so dots inside quotes are skipped. For example,
    /// "[a.b].c" gives head "[a.b]" and tail "c", while "dbo.t" gives "dbo" and "t".
    /// </summary>
    private static void SplitAtFirstDelimiter(string name, out string head, out string tail)
    {
        head = null;
        tail = null;
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        string delimiter;
        if (name.StartsWith("[", StringComparison.Ordinal))
        {
            delimiter = "].";
        }
        else if (name.StartsWith("\"", StringComparison.Ordinal))
        {
            delimiter = "\".";
        }
        else if (name.StartsWith("`", StringComparison.Ordinal))
        {
            delimiter = "`.";
        }
        else
        {
            if (name == ".")
            {
                return;
            }
            delimiter = ".";
        }

        // Starting at delimiter.Length - 1 begins a plain dot search at 0 and a quoted search at
        // 1, past the opening quote.
        int index = name.IndexOf(delimiter, delimiter.Length - 1, StringComparison.Ordinal);
        // With no delimiter, the whole name is a single last segment, so it goes to tail and head
        // stays null.
        if (index < 0)
        {
            tail = name;
            return;
        }
        // Only a plain "." can match at 0; a leading dot means an empty head, so only the tail is
        // set.
        if (index == 0)
        {
            tail = name.Substring(delimiter.Length);
            return;
        }
        // A trailing delimiter leaves no tail; the head length keeps the closing quote but drops
        // the dot.
        if (index + delimiter.Length == name.Length)
        {
            head = name.Substring(0, index + delimiter.Length - 1);
            return;
        }

        head = name.Substring(0, index + delimiter.Length - 1);
        tail = name.Substring(index + delimiter.Length);
    }

    /// <summary>
    /// Strips one pair of matching enclosing quotes and undoes the doubling of the closing quote
    /// inside, so "[a]]b]" becomes "a]b"; a name without a matching pair comes back unchanged.
    /// </summary>
    internal static string Unquote(string name)
    {
        // A lone character is returned as is, which also keeps Substring(1, Length - 2) from
        // getting a negative length.
        if (string.IsNullOrEmpty(name) || name.Length == 1)
        {
            return name;
        }
        if (name.StartsWith("[", StringComparison.Ordinal))
        {
            return name.EndsWith("]", StringComparison.Ordinal)
                ? name.Substring(1, name.Length - 2).Replace("]]", "]")
                : name;
        }
        if (name.StartsWith("`", StringComparison.Ordinal))
        {
            return name.EndsWith("`", StringComparison.Ordinal)
                ? name.Substring(1, name.Length - 2).Replace("``", "`")
                : name;
        }
        if (name.StartsWith("\"", StringComparison.Ordinal))
        {
            return name.EndsWith("\"", StringComparison.Ordinal)
                ? name.Substring(1, name.Length - 2).Replace("\"\"", "\"")
                : name;
        }
        return name;
    }

    internal static void SplitQualifiedName(string name, out string schema, out string table)
    {
        string catalog;
        SplitQualifiedName(name, out catalog, out schema, out table);
    }

    /// <summary>
    /// Fills table, schema and catalog from the right, leaving any missing part null. "t" gives
    /// only table, "dbo.t" gives schema and table, and "c.s.t" gives all three. In "a.b.c.d" the
    /// leftover "c.d" stays in table.
    /// </summary>
    internal static void SplitQualifiedName(string name, out string catalog, out string schema, out string table)
    {
        catalog = null;
        schema = null;
        table = null;
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        string first, rest, last;
        SplitAtFirstDelimiter(name, out first, out rest);
        // A single segment, or a trailing dot as in "dbo.", yields schema and table with one side
        // null.
        if (first == null || rest == null)
        {
            schema = Unquote(first);
            table = Unquote(rest);
            return;
        }

        SplitAtFirstDelimiter(rest, out rest, out last);
        // The second split found no further dot, so the name has exactly two parts.
        if (string.IsNullOrEmpty(rest))
        {
            schema = Unquote(first);
            table = Unquote(last);
            return;
        }

        catalog = Unquote(first);
        schema = Unquote(rest);
        table = Unquote(last);
    }

    internal static string GetLeadingSegment(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        string schema, table;
        SplitQualifiedName(name, out schema, out table);
        return schema;
    }

    internal static string GetTableName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        string schema, table;
        SplitQualifiedName(name, out schema, out table);
        // When the schema part is exactly "1", the whole input is returned instead of the table
        // part.
        return schema == "1" ? name : table;
    }

    /// <summary>
    /// Unquotes and drops any catalog, so "c.[s].t" becomes "s.t".
    /// </summary>
    internal static string RejoinQualifiedName(string name)
    {
        string schema, table;
        SplitQualifiedName(name, out schema, out table);
        return JoinQualifiedName(schema, table);
    }

    internal static string JoinQualifiedName(string schema, string table)
    {
        if (string.IsNullOrEmpty(schema))
        {
            return table;
        }
        return schema + "." + table;
    }

    /// <summary>
    /// Splits, then re-quotes schema and table in the chosen style; the catalog is dropped.
    /// </summary>
    internal static string EscapeLeadingSegment(string name, char quote)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        string schema, table;
        SplitQualifiedName(name, out schema, out table);
        return EscapeQualifiedName(schema, table, quote);
    }

    /// <summary>
    /// Wraps a segment in the chosen quotes and doubles the closing quote inside it, the inverse of
    /// Unquote. Both '[' and ']' pick brackets, and any other quote char returns the name
    /// unescaped.
    /// </summary>
    internal static string EscapeSegment(string name, char quote)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }
        if (quote == '"')
        {
            return string.Format(CultureInfo.InvariantCulture, "\"{0}\"", name.Replace("\"", "\"\""));
        }
        if (quote == '[' || quote == ']')
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}]", name.Replace("]", "]]"));
        }
        if (quote == '`')
        {
            return string.Format(CultureInfo.InvariantCulture, "`{0}`", name.Replace("`", "``"));
        }
        return name;
    }

    internal static string EscapeQualifiedName(string schema, string table, char quote)
    {
        if (string.IsNullOrEmpty(schema))
        {
            return EscapeSegment(table, quote);
        }
        return EscapeSegment(schema, quote) + "." + EscapeSegment(table, quote);
    }

    internal static string QuoteLeadingSegment(string name, char quote)
    {
        string schema, table;
        SplitQualifiedName(name, out schema, out table);
        return QuoteIfNeeded(schema, table, quote);
    }

    /// <summary>
    /// Joins plainly unless either part contains a dot or the style's closing quote; then both
    /// parts are escaped. With ']', ("dbo", "a.b") gives "[dbo].[a.b]" but ("dbo", "t") gives
    /// "dbo.t". Only '"', ']' and '`' select a style; any other char gives the plain join.
    /// </summary>
    internal static string QuoteIfNeeded(string schema, string table, char quote)
    {
        char[] bracketChars = new[] { '.', ']' };
        char[] backtickChars = new[] { '.', '`' };
        char[] doubleQuoteChars = new[] { '.', '"' };

        char[] specialChars;
        if (quote == '"')
        {
            specialChars = doubleQuoteChars;
        }
        else if (quote == ']')
        {
            specialChars = bracketChars;
        }
        else if (quote == '`')
        {
            specialChars = backtickChars;
        }
        else
        {
            return JoinQualifiedName(schema, table);
        }

        if (!string.IsNullOrEmpty(table) && table.IndexOfAny(specialChars) >= 0)
        {
            return EscapeQualifiedName(schema, table, quote);
        }
        if (!string.IsNullOrEmpty(schema) && schema.IndexOfAny(specialChars) >= 0)
        {
            return EscapeQualifiedName(schema, table, quote);
        }
        return JoinQualifiedName(schema, table);
    }

    /// <summary>
    /// Turns each _xHHHH_ escape (four hex digits, either case) back into its character, so
    /// "a_x0020_b" becomes "a b".
    /// </summary>
    internal static string DecodeHexEscapes(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }
        // This cheap substring test lets names without escapes skip building the regex.
        if (name.IndexOf("_x", StringComparison.Ordinal) < 0)
        {
            return name;
        }

        Regex pattern = new Regex("_x([A-Fa-f0-9][A-Fa-f0-9][A-Fa-f0-9][A-Fa-f0-9])_");
        Match match = pattern.Match(name);
        if (!match.Success)
        {
            return name;
        }

        StringBuilder builder = new StringBuilder(name);
        while (match.Success)
        {
            // Convert.ToInt32 with base 16 accepts the 0x prefix, and the code becomes a single
            // UTF-16 char.
            char decoded = Convert.ToChar(Convert.ToInt32("0x" + match.Groups[1].Value, 16), CultureInfo.InvariantCulture);
            // StringBuilder.Replace swaps every occurrence, but matches come from the original
            // string, so a repeated escape is already gone when its later match replaces nothing.
            builder.Replace(match.Value, decoded.ToString());
            match = match.NextMatch();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Replaces each listed punctuation char with _x plus its four-digit uppercase hex code, so
    /// "a.b" becomes "a_x002E_b", which DecodeHexEscapes reverses. Unlisted characters, including
    /// '_', pass through.
    /// </summary>
    internal static string EncodeHexEscapes(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return name;
        }

        // Chain order does not matter: inserted text holds only '_', 'x', digits and A–F, which no
        // later Replace targets.
        return
name.Replace(" ", "_x0020_").Replace("!", "_x0021_").Replace("\"", "_x0022_").Replace("#", "_x0023_").Replace("$", "_x0024_").Replace("%", "_x0025_").Replace("&", "_x0026_").Replace("'", "_x0027_").Replace("(", "_x0028_").Replace(")", "_x0029_").Replace("*", "_x002A_").Replace("+", "_x002B_").Replace(",", "_x002C_").Replace("-", "_x002D_").Replace(".", "_x002E_").Replace("/", "_x002F_").Replace(":", "_x003A_").Replace(";", "_x003B_").Replace("<", "_x003C_").Replace("=", "_x003D_").Replace(">", "_x003E_").Replace("?", "_x003F_").Replace("@", "_x0040_").Replace("[", "_x005B_").Replace("\\", "_x005C_").Replace("]", "_x005D_").Replace("^", "_x005E_").Replace("`", "_x0060_").Replace("{", "_x007B_").Replace("|", "_x007C_").Replace("}", "_x007D_").Replace("~", "_x007E_");
    }
}
