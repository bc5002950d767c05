/*
 * Rewrites URI text: one method double-escapes slashes inside single-quoted literals, the other
 * inlines @alias parameter values into the query. Both read Uri.ToString(), return the input Uri
 * when there is nothing to rewrite, and otherwise build a new Uri from the edited text.
 */
using System;
using System.Collections.Generic;

internal static class UriRewriter
{
    internal static Uri EscapeQuotedSegments(Uri uri)
    {
        var text = uri.ToString();
        var start = text.IndexOf('\'');
        if (start < 0)
            return uri;
        // Each pass takes the text from an opening quote up to its closing one; T('a/b') becomes
        // T('a%252Fb'), and the search resumes after the closing quote.
        while (start > 0)
        {
            var end = text.IndexOf('\'', start + 1);
            if (end < 0)
                break;
            var quoted = text.Substring(start, end - start);
            if (quoted.IndexOf('/') > 0)
            {
                var escaped = quoted.Replace("/", "%252F");
                // Replace changes every copy of the run in the text, and end moves by the added
                // length so it still points at the closing quote.
                text = text.Replace(quoted, escaped);
                end = end + escaped.Length - quoted.Length;
            }
            start = text.IndexOf('\'', end + 1);
        }
        return new Uri(text);
    }

    internal static Uri ResolveParameterAliases(Uri uri)
    {
        var text = uri.ToString();
        if (text.IndexOf('@') < 0)
            return uri;
        var queryStart = text.IndexOf('?');
        if (queryStart < 0)
            return uri;
        var aliases = new Dictionary<string, string>();
        var position = text.IndexOf("?@", queryStart, StringComparison.Ordinal);
        // The inserted & lets a leading alias match the &@ pattern like the others.
        if (position > 0)
            text = text.Insert(position + 1, "&");
        position = text.IndexOf("&@", queryStart, StringComparison.Ordinal);
        // Each &@name=value is cut out of the text and stored; a later duplicate wins, and a
        // definition without = is cut but dropped.
        while (position > 0)
        {
            var next = text.IndexOf('&', position + 2);
            string definition;
            if (next >= 0)
            {
                definition = text.Substring(position + 2, next - position - 2);
                text = text.Remove(position, next - position);
                position = text.IndexOf("&@", position, StringComparison.Ordinal);
            }
            else
            {
                definition = text.Substring(position + 2);
                text = text.Remove(position);
                position = -1;
            }
            var parts = definition.Split('=', 2);
            if (parts.Length >= 2)
                aliases[parts[0]] = parts[1];
        }
        if (text.EndsWith("?", StringComparison.Ordinal))
            text = text.Substring(0, text.Length - 1);
        var separators = new[] { '&', ' ', ')', ',' };
        // Each @name preceded by a space and ended by &, space, ) or comma takes its value, or
        // null if undefined: ?$filter=Id eq @p&@p=5 gives ?$filter=Id eq 5.
        position = text.IndexOf(" @", queryStart, StringComparison.Ordinal);
        while (position > 0)
        {
            var end = text.IndexOfAny(separators, position + 2);
            string name;
            if (end >= 0)
                name = text.Substring(position + 2, end - position - 2);
            else
                name = text.Substring(position + 2);
            if (!aliases.TryGetValue(name, out var value))
                value = "null";
            text = text.Remove(position + 1, name.Length + 1).Insert(position + 1, value);
            position = text.IndexOf(" @", position + 1, StringComparison.Ordinal);
        }
        return new Uri(text);
    }
}
