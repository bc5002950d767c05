/*
 * Reads a JSON payload as a pull reader. Each Advance call reads one token, and when it meets an
 * opening brace the next call parses the whole object into a FeedEntry that GetResult returns.
 * ReadEntry and ReadArray recurse into each other for nested objects and arrays. They are driven
 * by delimiter tokens whose text holds the name or value just before the delimiter. ParseValue
 * turns scalar text into null, a DateTime, a number or a string, after decoding escapes with
 * UnicodeEscapeRegex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

internal class JsonPayloadReader
{
    internal ODataReaderState GetState()
    {
        return this.state;
    }

    internal object GetResult()
    {
        return this.result;
    }

    internal JsonPayloadReader(Galtario.Data.ODataLib.IODataMessage message)
    {
        this.tokenizer = new JsonTokenizer(message.Content);
    }

    internal JsonPayloadReader(string text)
    {
        this.tokenizer = new JsonTokenizer(text);
    }

    /// <summary>
    /// For [{...},{...}] the first call passes the bracket and returns true, the second meets the
    /// brace and sets EntryStart, and the third reads the first object and sets EntryEnd. Later
    /// calls find the second object the same way; tokens other than a brace only move forward, so
    /// callers loop until false.
    /// </summary>
    internal bool Advance()
    {
        switch (this.state)
        {
            case ODataReaderState.Completed:
                return false;
            case ODataReaderState.EntryStart:
                this.result = this.ReadEntry(this.tokenizer);
                this.state = ODataReaderState.EntryEnd;
                return true;
            default:
                if (!this.tokenizer.ReadToken())
                {
                    this.state = ODataReaderState.Completed;
                    return false;
                }
                if (this.tokenizer.Kind == JsonTokenKind.OpenCurly)
                {
                    this.state = ODataReaderState.EntryStart;
                }
                return true;
        }
    }

    /// <summary>
    /// Each colon opens a new property named by its text, and the next comma, brace, bracket or
    /// closing brace sets the value of the latest property. For {"a":1,"b":"x"} the colon adds a,
    /// the comma parses 1 into it, the next colon adds b, and the closing brace gives it "x".
    /// </summary>
    private FeedEntry ReadEntry(JsonTokenizer tokenizer)
    {
        FeedEntry entry = new FeedEntry();
        // If anything throws, reading stops and the properties gathered so far are returned, with
        // the tokenizer left wherever it stopped.
        try
        {
            while (tokenizer.ReadToken())
            {
                switch (tokenizer.Kind)
                {
                    case JsonTokenKind.OpenCurly:
                        entry.Properties[entry.Properties.Count - 1].Value = this.ReadEntry(tokenizer);
                        break;
                    case JsonTokenKind.CloseCurly:
                        // An empty object has no property to assign the trailing text to, and blank
                        // text after a nested object or array leaves that value in place.
                        if (entry.Properties.Count > 0 && !string.IsNullOrWhiteSpace(tokenizer.Text))
                        {
                            entry.Properties[entry.Properties.Count - 1].Value = JsonPayloadReader.ParseValue(tokenizer.Text.TrimEnd());
                        }
                        return entry;
                    case JsonTokenKind.OpenSquare:
                        entry.Properties[entry.Properties.Count - 1].Value = this.ReadArray(tokenizer);
                        break;
                    case JsonTokenKind.Comma:
                        // After a nested object or array the text before the comma is blank, so
                        // this check keeps the value that ReadEntry or ReadArray already set.
                        if (!string.IsNullOrWhiteSpace(tokenizer.Text))
                        {
                            entry.Properties[entry.Properties.Count - 1].Value = JsonPayloadReader.ParseValue(tokenizer.Text);
                        }
                        break;
                    case JsonTokenKind.Colon:
                        entry.Properties.Add(new ODataProperty
                        {
                            Name = JsonPayloadReader.Unquote(tokenizer.Text)
                        });
                        break;
                    default:
                        break;
                }
            }
        }
        catch (Exception)
        {
        }
        return entry;
    }

    /// <summary>
    /// Returns at the closing bracket, and nested objects and arrays recurse. Scalar elements are
    /// stored as the tokenizer's raw text without ParseValue, so 1 stays a string.
    /// </summary>
    private IList<object> ReadArray(JsonTokenizer tokenizer)
    {
        List<object> list = new List<object>();
        while (tokenizer.ReadToken())
        {
            switch (tokenizer.Kind)
            {
                case JsonTokenKind.OpenCurly:
                    list.Add(this.ReadEntry(tokenizer));
                    break;
                case JsonTokenKind.OpenSquare:
                    list.Add(this.ReadArray(tokenizer));
                    break;
                case JsonTokenKind.CloseSquare:
                    list.Add(tokenizer.Text);
                    return list;
                case JsonTokenKind.Comma:
                    list.Add(tokenizer.Text);
                    break;
                default:
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// Strips one pair of quotes only when the text both starts and ends with one, so "id" in
    /// quotes becomes id; null, empty or unquoted text comes back unchanged.
    /// </summary>
    private static string Unquote(string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            if (text.StartsWith("\"", StringComparison.Ordinal) && text.EndsWith("\"", StringComparison.Ordinal))
            {
                return text.Substring(1, text.Length - 2);
            }
        }
        return text;
    }

    private static object ParseValue(string x)
    {
        if (!string.IsNullOrEmpty(x))
        {
            x = JsonPayloadReader.UnicodeEscapeRegex.Replace(x, new MatchEvaluator(JsonPayloadReader.DecodeUnicodeEscape));
            if (x.StartsWith("\"", StringComparison.Ordinal) && x.EndsWith("\"", StringComparison.Ordinal))
            {
                x = x.Substring(1, x.Length - 2).Replace("\\\"", "\"");
                DateTime value;
                // The quotes are already stripped here, so a timestamp in either format, with or
                // without an offset, becomes a DateTime, and any other text becomes the unquoted
                // string.
                if (!DateTime.TryParseExact(x, "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture,
                    DateTimeStyles.NoCurrentDateDefault, out value))
                {
                    if (DateTime.TryParseExact(x, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.NoCurrentDateDefault, out value))
                    {
                        return value;
                    }
                    return x;
                }
                return value;
            }
            else
            {
                // The unquoted literal null gives null, the same result as empty input.
                if ("null" .Equals(x, StringComparison.Ordinal))
                {
                    return null;
                }
                // A dot at index 0 does not count, so ".5" skips the double path, fails both
                // integer parses and stays the string ".5"; text such as "1.2.3" that fails the
                // double parse is returned as is.
                if (x.IndexOf('.') > 0)
                {
                    double doubleValue;
                    if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
                    {
                        return doubleValue;
                    }
                    return x;
                }
                int intValue;
                if (int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
                {
                    return intValue;
                }
                // Integers beyond int range fall through to long, so 3000000000 becomes a long;
                // true, false and 1e5 parse as neither and are returned as strings.
                long longValue;
                if (long.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
                {
                    return longValue;
                }
                return x;
            }
        }
        return null;
    }

    private static string DecodeUnicodeEscape(Match match)
    {
        // A backslash, slash or control character escape is read as its character; an escaped
        // quote is left for the unquoting.
        return match.Groups["Value"].Success ? ((char)int.Parse(match.Groups["Value"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString() : Regex.Unescape(match.Value);
    }

    private static readonly Regex UnicodeEscapeRegex = new Regex("\\\\(?:u(?<Value>[0-9a-fA-F]{4})|[\\\\/bfnrt])");

    /// <summary>
    /// Advance treats every value except Completed and EntryStart by reading the next token.
    /// </summary>
    private ODataReaderState state;

    /// <summary>
    /// Holds the last entry read and is not cleared as Advance moves on, so GetResult returns it
    /// until the next object is read.
    /// </summary>
    private object result;

    private readonly JsonTokenizer tokenizer;
}
