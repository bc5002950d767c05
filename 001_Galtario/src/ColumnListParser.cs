/*
 * Splits a column-list string into items and gives each a name, an optional alias and an optional
 * sort or grouping role. SplitItems picks a separator and rejoins pieces that were split inside
 * quotes or brackets. SplitAlias then separates each expression from its AS alias. ParseColumns
 * and the debug-only AppendColumnLines both read a leading '+', '-' or '@' as ascending sort,
 * descending sort or grouping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

internal sealed class ColumnListParser {
	private ColumnListParser() {
	}
	internal static bool ParseColumns(string text, out IList<KeyValuePair<string, string>> columns, out IList<string> groups, out IList<string> orders) {
		IList<string> items;
		string expression;
		char prefix;
		string name, alias;

		columns = new List<KeyValuePair<string, string>>();
		groups = new List<string>();
		orders = new List<string>();

		if (string.IsNullOrEmpty(text)) {
			return true;
		}

		items = SplitItems(text);

		if (items == null) {
			return true;
		}

		foreach (var item in items) {
			expression = item;
			prefix = item[0];

			if ("+-@".IndexOf(prefix) >= 0) {
				if (item.Length == 1) {
					continue;
				}
				expression = item.Substring(1);
			}

			SplitAlias(expression, out name, out alias);

			if (prefix == '+') {
				orders.Add(name);
			} else if (prefix == '-') {
				orders.Add(name + " DESC");
			} else if (prefix == '@') {
				groups.Add(name);
			}

			columns.Add(new KeyValuePair<string, string>(name, alias));
		}

		return true;
	}
	/// <summary>
	/// Returns null for empty text, or when a blank piece appears outside quotes.
	/// </summary>
	internal static IList<string> SplitItems(string text) {
		List<string> items;
		char separator;
		char none;
		char closing;
		string[] parts;
		string part, item;
		char first;

		if (string.IsNullOrEmpty(text)) {
			return null;
		}

		items = new List<string>();

		// A '(' after the first character forces ';'. Otherwise ';' is used unless commas
		// outnumber semicolons: 'a,b;c;d' has one comma and two semicolons, so it splits on ';'.
		if (text.IndexOf('(') > 0) {
			separator = ';';
		} else if (text.Replace(",", "").Length >= text.Replace(";", "").Length) {
			separator = ';';
		} else {
			separator = ',';
		}

		none = '\0';
		closing = none;
		parts = text.Split(separator);

		for (var index = 0; index < parts.Length; index++) {
			part = parts[index];

			// Inside an open quote, a blank piece means the separator belonged to the quoted text,
			// so the separator is glued back onto the last item.
			if (string.IsNullOrWhiteSpace(part)) {
				if (closing == none) {
					return null;
				}
				items[items.Count - 1] = items[items.Count - 1] + separator.ToString();
				continue;
			}

			// A piece ending with the awaited closer completes the quoted item: with ';',
			// '[a;b];c' splits into '[a', 'b]', 'c' and yields '[a;b]' and 'c'.
			if (closing != none && part[part.Length - 1] == closing) {
				items[items.Count - 1] = items[items.Count - 1] + separator.ToString() + part;
				closing = none;
				continue;
			}

			first = part[0];
			if (first == '"') {
				closing = '"';
			} else if (first == '[') {
				closing = ']';
			} else if (first == '`') {
				closing = '`';
			}

			item = part.Trim();

			if (closing != none && item[item.Length - 1] == closing) {
				closing = none;
			}

			items.Add(item);
		}

		return items;
	}
	/// <summary>
	/// Returns the name part of the first '@' item, not its alias, or null when there is no such
	/// item.
	/// </summary>
	internal static string ResolveFirstAlias(string text) {
		if (string.IsNullOrEmpty(text)) {
			return null;
		}

		var items = SplitItems(text);

		if (items == null) {
			return null;
		}

		string name, alias;

		foreach (var item in items) {
			if (!item.StartsWith("@", StringComparison.Ordinal)) {
				continue;
			}

			if (item.Length <= 1) {
				continue;
			}

			SplitAlias(item.Substring(1), out name, out alias);
			return name;
		}

		return null;
	}
	internal static void SplitAlias(string text, out string name, out string alias) {
		int position;
		char[] openers, closers;
		int open, close;

		name = Unquote(text);
		alias = null;

		if (string.IsNullOrEmpty(text)) {
			return;
		}

		position = text.IndexOf(" AS ", StringComparison.OrdinalIgnoreCase);
		if (position < 0) {
			return;
		}

		openers = new[] {
			'[',
			'`',
			'"'
		};
		closers = new[] {
			']',
			'`',
			'"'
		};
		open = text.IndexOfAny(openers);
		close = text.IndexOfAny(closers, open + 1);

		// When the first quoted or bracketed span contains the ' AS ', the search resumes after
		// the closer: '[a AS b] AS c' gives name '[a AS b]' and alias 'c'.
		if (open >= 0 && close > 0 && position > open && position < close) {
			position = text.IndexOf(" AS ", close, StringComparison.OrdinalIgnoreCase);
			if (position < 0) {
				return;
			}
		}

		name = text.Substring(0, position).TrimEnd();
		if (string.IsNullOrEmpty(name)) {
			name = Unquote(text);
			alias = null;
			return;
		}

		alias = text.Substring(position + 4).TrimStart();
		// An empty alias, or an unquoted alias containing a space, is rejected, and the whole text
		// becomes the name.
		if (string.IsNullOrEmpty(alias) || (alias.IndexOfAny(openers) != 0 && alias.IndexOf(' ') > 0)) {
			name = Unquote(text);
			alias = null;
			return;
		}

		alias = Unquote(alias);

		if (name.IndexOf(' ') <= 0) {
			name = Unquote(name);
		}
	}
	private static string Unquote(string text) {
		return TypeNameHelper.Unquote(text);
	}

	/// <summary>
	/// Calls are removed unless DEBUG is defined. Writes the raw text, then an optional prefix line
	/// and an 'S' line for each item.
	/// </summary>
	[Conditional("DEBUG")]
	internal static void AppendColumnLines(string text, ref StringBuilder builder) {
		if (string.IsNullOrEmpty(text)) {
			return;
		}

		builder.AppendLine(text);

		var items = SplitItems(text);

		if (items == null) {
			return;
		}

		string expression;
		char prefix;
		string name, alias;

		foreach (var item in items) {
			expression = item;
			prefix = item[0];

			if ("+-@".IndexOf(prefix) >= 0) {
				if (item.Length == 1) {
					continue;
				}
				expression = item.Substring(1);
			}

			SplitAlias(expression, out name, out alias);

			if (prefix == '+' || prefix == '-' || prefix == '@') {
				builder.AppendLine(
					(prefix.ToString() + " " +
					FormatQuoted(name, alias, "[{0}]")));
			}

			builder.AppendLine("S " + FormatQuoted(name, alias, "[{0}]"));
		}
	}
	/// <summary>
	/// The quote character is the last character of format and is doubled inside values: 'a]b' with
	/// '[{0}]' becomes '[a]]b]'.
	/// </summary>
	private static string FormatQuoted(string name, string alias, string format) {
		string single, doubled;

		var quote = format[format.Length - 1];

		single = new string(quote, 1);
		doubled = new string(quote, 2);

		return string.Format(CultureInfo.InvariantCulture, format, name.Replace(single, doubled)) + (string.IsNullOrEmpty(alias) ? null : " AS " + string.Format(CultureInfo.InvariantCulture, format, alias.Replace(single, doubled)));
	}
}
