/*
 * Parses and rebuilds URLs that either hold brace placeholders such as {name} or carry an ordinary
 * query string, optionally followed by a ";Pages=" suffix. The entry points call HasPlaceholder to
 * choose a route. The placeholder route hands matching to SqlParser and formatting to
 * TemplateFormatter, both with PlaceholderPattern. The query route splits on '?', '&' and '=',
 * with ExtractPagesSuffix removing the Pages suffix first and BuildQueryWithPages adding it back.
 * Other helpers reduce a path to a dotted prefix and last segment, test for http(s) schemes, and
 * read the query or FROM target of a query.yahooapis.com YQL URL. No state is kept; the caller's
 * dictionaries are filled or rewritten in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal sealed class UrlTemplate
{
    /// <summary>
    /// One captured group: an opening brace, a word character, dot or underscore, then anything up
    /// to the closing brace.
    /// </summary>
    internal const string PlaceholderPattern = "({[\\w._][^}]*})";

    private UrlTemplate()
    {
    }

    /// <summary>
    /// True only when a '{' has a '}' somewhere after it, so "x{y}" is true and "a}b{" is false;
    /// the text between the braces is not checked against PlaceholderPattern.
    /// </summary>
    internal static bool HasPlaceholder(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        int open = text.IndexOf('{');
        if (open < 0)
        {
            return false;
        }

        // open + 1 is at least 1, so any found '}' has a positive index and "> 0" means "found".
        return text.IndexOf('}', open + 1) > 0;
    }

    internal static void ExtractParameters(string url, IList<string> names, IDictionary<string, string> values)
    {
        if (HasPlaceholder(url))
        {
            ExtractPlaceholders(url, names, values);
        }
        else
        {
            ParseQueryString(url, names, values);
        }
    }

    internal static void ExtractPlaceholders(string url, IList<string> names, IDictionary<string, string> values)
    {
        SqlParser.CollectParameterNames(url, PlaceholderPattern, names, values);
    }

    /// <summary>
    /// Fills values from url. With placeholders, SqlParser matches template against url and every
    /// non-empty value is then percent-decoded in place.
    /// </summary>
    internal static void ResolveTemplate(string template, string url, IDictionary<string, string> values)
    {
        if (values == null)
        {
            throw new ArgumentNullException("values");
        }

        if (HasPlaceholder(template))
        {
            SqlParser.ReadParameterValues(template, PlaceholderPattern, url, values);
            // The keys are copied first because assigning through the indexer while enumerating
            // Keys would break the enumeration.
            string[] keys = values.Keys.ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                if (!string.IsNullOrEmpty(values[key]))
                {
                    values[key] = Uri.UnescapeDataString(values[key]);
                }
            }
        }
        else
        {
            // The name list is required by ParseQueryString but not used afterwards.
            List<string> names = new List<string>();
            ParseQueryString(url, names, values);
        }
    }

    /// <summary>
    /// Returns silently on an empty url or null names; values may be null. Example:
    /// "a?x=1&amp;y=&amp;z;Pages=3" gives names Pages, x, y and values Pages=3, x=1. "z" has no '='
    /// and is skipped, and "y=" records the name without touching any existing value. A repeated
    /// name is listed twice and its last value wins.
    /// </summary>
    internal static void ParseQueryString(string url, IList<string> names, IDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(url) || names == null)
        {
            return;
        }

        string pages = null;
        url = ExtractPagesSuffix(url, ref pages);
        if (pages != null)
        {
            names.Add("Pages");
            if (values != null)
            {
                values["Pages"] = pages;
            }
        }

        int index = url.IndexOf("?", StringComparison.Ordinal);
        if (index < 0)
        {
            return;
        }

        string[] pairs = url.Substring(index + 1).Split('&');
        for (int i = 0; i < pairs.Length; i++)
        {
            string pair = pairs[i];
            index = pair.IndexOf("=", StringComparison.Ordinal);
            if (index < 0)
            {
                continue;
            }

            string name;
            if (index != pair.Length - 1)
            {
                name = pair.Substring(0, index);
                if (values != null)
                {
                    values[name] = Uri.UnescapeDataString(pair.Substring(index + 1));
                }
            }
            else
            {
                name = pair.Substring(0, index);
            }

            names.Add(name);
        }
    }

    internal static void SplitRelativePath(string basePath, string url, ref string prefix, ref string path)
    {
        if (string.IsNullOrEmpty(basePath) || !url.StartsWith(basePath, StringComparison.Ordinal))
        {
            path = url;
        }
        else if (!basePath.EndsWith("/", StringComparison.Ordinal))
        {
            // A base without a trailing slash also skips the following '/'; Math.Min keeps the
            // index in range when url equals basePath, giving "".
            path = url.Substring(Math.Min(basePath.Length + 1, url.Length));
        }
        else
        {
            path = url.Substring(basePath.Length);
        }

        int index = path.IndexOf('?');
        // Only a '?' after position 0 is cut, so a leading '?' stays.
        if (index > 0)
        {
            path = path.Substring(0, index);
        }

        index = path.IndexOf('.');
        // A dot at position 0, or no dot, leaves prefix null.
        if (index <= 0)
        {
            prefix = null;
        }
        else
        {
            prefix = path.Substring(0, index);
            path = path.Substring(index + 1);
        }

        // A bare "/" is returned as is, since the trimming below would empty it.
        if (path == "/")
        {
            return;
        }

        while (path.EndsWith("/", StringComparison.Ordinal))
        {
            path = path.Substring(0, path.Length - 1);
        }

        index = path.LastIndexOf('/');
        // Only a slash after position 0 counts, so "/list" keeps its leading slash.
        if (index > 0)
        {
            path = path.Substring(index + 1);
        }

        index = path.IndexOf('(');
        if (index > 0)
        {
            path = path.Substring(0, index);
        }
    }

    internal static string FormatUrl(string url, IDictionary<string, object> values)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        if (HasPlaceholder(url))
        {
            return FillPlaceholders(url, values);
        }

        return BuildQueryWithPages(url, values);
    }

    /// <summary>
    /// Rewrites the existing query in its original order. A supplied non-null value replaces the
    /// pair, a supplied null drops it, and an unsupplied name keeps its original value re-escaped.
    /// A name with neither value is dropped. Pages is appended only when values has a "Pages" key,
    /// but the text written is the one taken from url.
    /// </summary>
    internal static string BuildQueryWithPages(string url, IDictionary<string, object> values)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        if (values == null)
        {
            return url;
        }

        if (values.Count == 0)
        {
            return url;
        }

        string pages = null;
        url = ExtractPagesSuffix(url, ref pages);
        Dictionary<string, string> original = new Dictionary<string, string>();
        List<string> names = new List<string>();
        ParseQueryString(url, names, original);
        if (names.Count == 0)
        {
            if (values.ContainsKey("Pages") && !string.IsNullOrEmpty(pages))
            {
                url = url + ";Pages=" + pages;
            }

            return url;
        }

        StringBuilder builder = new StringBuilder();
        // The copied prefix normally ends at '?', but if an '&' precedes the first '=' it ends
        // there: "p?a&b=1" keeps "p?a&" and then rewrites b.
        int start = url.IndexOf('?');
        int ampersand = url.IndexOf('&');
        if (ampersand > 0 && ampersand < url.IndexOf('='))
        {
            start = ampersand;
        }

        builder.Append(url.Substring(0, start + 1));
        foreach (string name in names)
        {
            object value;
            if (values.TryGetValue(name, out value))
            {
                if (value == null)
                {
                    continue;
                }

                builder.Append(name);
                builder.Append("=");
                string text = value as string;
                if (text != null && IsHttpUrl(text))
                {
                    builder.Append(text.TrimEnd());
                }
                else
                {
                    builder.Append(Uri.EscapeDataString(value.ToString().TrimEnd()));
                }

                builder.Append("&");
            }
            else
            {
                string originalValue;
                if (original.TryGetValue(name, out originalValue))
                {
                    builder.Append(name);
                    builder.Append("=");
                    builder.Append(Uri.EscapeDataString(originalValue));
                    builder.Append("&");
                }
            }
        }

        // Removes the trailing '&'. If no pair was written, this removes the last character of the
        // copied prefix instead.
        builder.Remove(builder.Length - 1, 1);
        if (!string.IsNullOrEmpty(pages) && values.ContainsKey("Pages"))
        {
            builder.Append(";Pages=" + pages);
        }

        return builder.ToString();
    }

    internal static bool IsHttpUrl(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        if (text.StartsWith("https://", StringComparison.Ordinal))
        {
            return true;
        }

        return text.StartsWith("http://", StringComparison.Ordinal);
    }

    internal static int IndexOfScheme(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return -1;
        }

        int index = text.IndexOf("https://", StringComparison.Ordinal);
        if (index >= 0)
        {
            return index;
        }

        index = text.IndexOf("http://", StringComparison.Ordinal);
        return index;
    }

    /// <summary>
    /// Everything from the first ';', including any Pages suffix, is dropped before filling.
    /// </summary>
    internal static string FormatNormalizedUrl(string url, IDictionary<string, object> values)
    {
        url = StripSemicolonSuffix(url);
        return FillPlaceholders(url, values);
    }

    internal static string FillPlaceholders(string template, IDictionary<string, object> values)
    {
        return FillPlaceholders(template, values, false);
    }

    /// <summary>
    /// Mutates the caller's dictionary: each non-null value is replaced by its escaped,
    /// right-trimmed string, except http(s) strings, which are only trimmed. Calling twice with the
    /// same dictionary therefore escapes twice. Null values are left as they are.
    /// </summary>
    internal static string FillPlaceholders(string template, IDictionary<string, object> values, bool keepUnknown)
    {
        if (string.IsNullOrEmpty(template))
        {
            return null;
        }

        if (values != null)
        {
            string[] keys = values.Keys.ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                object value = values[key];
                if (value == null)
                {
                    continue;
                }

                string text = value as string;
                if (text != null && IsHttpUrl(text))
                {
                    values[key] = text.TrimEnd();
                }
                else
                {
                    values[key] = Uri.EscapeDataString(value.ToString().TrimEnd());
                }
            }
        }

        return TemplateFormatter.FormatCore(template, PlaceholderPattern, values, keepUnknown);
    }

    /// <summary>
    /// Example: q=select%20*%20from%20weather.forecast%20where%20x gives "weather.forecast";
    /// returns null when the URL is not YQL or has no " from ".
    /// </summary>
    internal static string ExtractFromClause(string url)
    {
        url = ExtractYqlQuery(url);
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        int index = url.IndexOf(" from ", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        url = url.Substring(index + " from ".Length).Trim();
        index = url.IndexOf(' ');
        if (index > 0)
        {
            url = url.Substring(0, index);
        }

        return url;
    }

    internal static string ExtractYqlQuery(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        // The host and path check ignores case and may appear anywhere in url.
        if (url.IndexOf("//query.yahooapis.com/v1/public/yql", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return null;
        }

        // Takes the first "q=" anywhere in url, ignoring case, up to the next '&', then decodes
        // it.
        int index = url.IndexOf("q=", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        url = url.Substring(index + 2);
        index = url.IndexOf('&');
        if (index > 0)
        {
            url = url.Substring(0, index);
        }

        return Uri.UnescapeDataString(url);
    }

    /// <summary>
    /// Cuts at the first ';' after position 0; a leading ';' is kept.
    /// </summary>
    internal static string StripSemicolonSuffix(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return url;
        }

        int index = url.IndexOf(';');
        if (index > 0)
        {
            url = url.Substring(0, index);
        }

        return url;
    }

    /// <summary>
    /// Always returns url cut at its first ';'. pages is set only when ";Pages=" (any case) is
    /// found after position 0, to the text up to the next ';' or to "" when the marker ends url.
    /// Otherwise pages keeps the caller's value.
    /// </summary>
    internal static string ExtractPagesSuffix(string url, ref string pages)
    {
        if (string.IsNullOrEmpty(url))
        {
            return url;
        }

        const string marker = ";Pages=";
        int index = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index <= 0)
        {
            return StripSemicolonSuffix(url);
        }

        if (index + marker.Length < url.Length)
        {
            string value = url.Substring(index + marker.Length);
            if (value.IndexOf(';') > 0)
            {
                value = value.Substring(0, value.IndexOf(';'));
            }

            pages = value;
        }
        else
        {
            pages = "";
        }

        return StripSemicolonSuffix(url);
    }
}
