/*
 * Fills "{name}" or "{name=default}" placeholders in a template with values from a dictionary, and
 * splits text shaped like "name(arg, arg)" into a name and its arguments. Extracting placeholder
 * names and reading their values back from text are handed to SqlParser, always with the same
 * placeholder pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Utility methods for basic string manipulations
/// </summary>
internal sealed class TemplateFormatter
{
	/// <summary>
	/// Group 1 captures the whole placeholder, braces included: an opening brace, then a word
	/// character, dot or underscore, then anything up to the first closing brace.
	/// </summary>
	public const string PlaceholderPattern = "({[\\w._][^}]*})";

	private TemplateFormatter()
	{
	}

	public static void ExtractPlaceholders(String inString, IList<String> names, IDictionary<String, String> values)
	{
		SqlParser.CollectParameterNames(inString, PlaceholderPattern, names, values);
	}

	public static void ReplacePlaceholders(String inString, String text, IDictionary<String, String> values)
	{
		SqlParser.ReadParameterValues(inString, PlaceholderPattern, text, values);
	}

	public static String Format(String inString, IDictionary<String, Object> values)
	{
		return Format(inString, values, false);
	}

	public static String Format(String inString, IDictionary<String, Object> values, Boolean keepUnknown)
	{
		return FormatCore(inString, PlaceholderPattern, values, keepUnknown);
	}

	/// <summary>
	/// Returns null for null or empty input, and returns input without a brace unchanged; otherwise
	/// each matched placeholder is replaced everywhere it occurs.
	/// </summary>
	public static String FormatCore(String inString, String pattern, IDictionary<String, Object> values, Boolean keepUnknown)
	{
		if (String.IsNullOrEmpty(inString))
		{
			return null;
		}
		if (inString.IndexOf('{') < 0)
		{
			return inString;
		}
		var regex = new Regex(pattern);
		var placeholders = new List<String>();
		foreach (Match match in regex.Matches(inString+" "))
		{
			placeholders.Add(match.Groups[1].Value);
		}
		if (placeholders.Count == 0)
		{
			// No match happens when the character after a brace is not a word character, dot or
			// underscore, as in "{}" or "{ x}".
			return inString.Replace("{}", "");
		}
		foreach (String placeholder in placeholders)
		{
			var key = placeholder.Replace("{", "").Replace("}", "");
			var equalsIndex = key.IndexOf('=');
			string extraValue;
			// An '=' at position 0 is not treated as a separator, so the whole text stays the key;
			// "{size=10}" gives key "size" and default "10".
			if (equalsIndex>=1)
			{
				extraValue = key.Substring(equalsIndex + 1);
				key = key.Substring(0, equalsIndex);
			}else
			{
				extraValue = string.Empty;
			}
			Object value;
			string replaceValue;
			if (values == null || !values.TryGetValue(key, out value))
			{
				// With keepUnknown set, an unknown placeholder is left untouched instead of taking
				// its default.
				if (keepUnknown)
				{
					continue;
				}
				replaceValue = extraValue;
			}else
			{
				if (value != null)
				{
					replaceValue = value.ToString();
				}else
				{
					replaceValue = string.Empty;
				}
			}
			inString = inString.Replace(placeholder, replaceValue);
		}
		return inString.Replace("{}","");//We do not allow empty values
	}

	/// <summary>
	/// Returns false for empty text, an unterminated leading quote, or a '(' with no later ')';
	/// "f(a, \"b,c\")" gives name "f" and untrimmed arguments "a" and " \"b,c\"".
	/// </summary>
	internal static Boolean TryParseArguments(String text, ref String name, IList<String> arguments)
	{
		if (String.IsNullOrEmpty(text))
		{
			return false;
		}
		text = text.Trim();
		Int32 pos = 0;
		if (text.StartsWith("'", StringComparison.Ordinal))
		{
			// Locate the end of the string field to ignore it
			pos = text.IndexOf("'", 1, StringComparison.Ordinal);
			if (pos < 0)
			{
				return false;
			}
		}
		// The search starts after any leading quoted part, so a space or '(' inside it does not
		// end the name.
		pos = text.IndexOfAny(new[] { ' ', '(' }, pos);
		if (pos < 0)
		{
			name = text;
			return true;
		}
		name = text.Substring(0, pos);
		text = text.Substring(pos).Trim();
		if (text.StartsWith("(", StringComparison.Ordinal))
		{
			// Locate the end of the group
			pos = text.LastIndexOf(')');
			if (pos < 0)
			{
				return false;
			}
			text = text.Substring(1, pos - 1);
		}
		var parts = text.Split(',');
		Boolean inQuotes = false;
		Int32 quoteTotal = 0;
		foreach (var part in parts)
		{
			Int32 quoteCount = CountOccurrences(part, '"');
			quoteTotal += quoteCount;
			if (inQuotes)
			{
				// A comma fell inside an open quote, so this piece is glued back onto the previous
				// argument with the comma that split it.
				arguments[arguments.Count - 1] = arguments[arguments.Count - 1] + "," + part;
				if (part.TrimEnd().EndsWith("\"", StringComparison.Ordinal) && quoteTotal % 2 == 0)
				{
					quoteTotal = 0;
					inQuotes = false;
				}
				continue;
			}
			arguments.Add(part);
			if (quoteCount != 0 && quoteCount % 2 != 0)
			{
				inQuotes = true;
			}
		}
		// When a quote is still open, false is returned, but the pieces already added stay in
		// arguments.
		return !inQuotes;
	}

	private static Int32 CountOccurrences(String text, Char character)
	{
		// The count is the drop in length once every occurrence is removed.
		return text.Length - text.Replace(character.ToString(), "").Length;
	}
}
