/*
 * Reads and writes a small JSON-like text format without a grammar: a value is whatever text lies
 * between separators, and quotes, colons and brackets are tracked by position. DeserializeObject
 * builds nested dictionaries and lists. ParseInto instead flattens the leaves into a map whose
 * keys are made from underscore-joined path names such as a_b or c_0. Both run ConvertDateLiterals
 * first, and the leaf strings keep their quotes until ParseScalar (or a supplied converter) turns
 * them into typed values. QueryValue, MergeInto and the two Print methods work on the trees
 * DeserializeObject builds, and SerializeToString and ToJsonLiteral write such trees back out as
 * text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

internal sealed class SimpleJson {
	/// <summary>
	/// Has DateTimeKind.Unspecified, so both the /Date(ms)/ and unix-seconds conversions give
	/// unspecified-kind results with no time zone adjustment.
	/// </summary>
	static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1);

	/// <summary>
	/// ParseScalar tries these exact formats only when the text has a dash after its first
	/// character and no 'T' at index 10.
	/// </summary>
	static readonly string[] DateFormats = {
		"yyyy-MM-dd",
		"yyyy-MM-dd HH:mm:ss"
	};

	/// <summary>
	/// Two characters of code 1: UnescapeString swaps each escaped backslash pair for this before
	/// decoding the other escapes, then turns it back into one backslash.
	/// </summary>
	static readonly string EscapePlaceholder = new String ((char)1, 2);

	private SimpleJson() {
	}

	/// <summary>
	/// True when the text, ignoring whitespace, is an array, an object containing a ':', or one of
	/// those wrapped as name(...): "[1,2]" and "cb([1])" pass, while "{}", "[1}" and "(x)" fail.
	/// </summary>
	internal static bool IsPlainToken(string x) {
		if (string.IsNullOrEmpty (x))
			return false;

		// '\r' means no closing bracket seen yet; opener records which opening character the start
		// of the text must match.
		char opener = '\r';
		int end = x.Length - 1;
		bool found = false;
		int index = x.Length - 1;

		// Scans backward over trailing whitespace; a single ')' is allowed before the real closing
		// bracket, and a second ')' or any other character rejects the text.
		while (!found && index >= 0) {
			char last = x[index];
			switch (last) {
			case '\t':
			case '\n':
			case '\r':
			case ' ':
				index--;
				break;
			case ']':
				// When a ')' was already seen, opener stays '(' and end stays at the ')', so the
				// forward check below expects a name, not a bracket.
				if (opener == '\r') {
					opener = '[';
					end = index;
				}
				found = true;
				break;
			case '}':
				if (opener == '\r') {
					opener = '{';
					end = index;
				}
				found = true;
				break;
			case ')':
				if (opener != '\r')
					return false;

				opener = '(';
				end = index;
				index--;
				break;
			default:
				return false;
			}
		}

		// Nothing but whitespace, or no closing character at all.
		if (opener == '\r')
			return false;

		for (int start = 0; start <= end; start++) {
			char first = x[start];
			switch (first) {
			case '\t':
			case '\n':
			case '\r':
			case ' ':
				continue;
			}

			if (first == '[' || first == '{') {
				if (opener != first)
					return false;

				// IndexOf searches from the opening brace to the end of the text, so a colon
				// anywhere in it is enough.
				if (first == '{')
					return x.IndexOf (':', start) > 0;

				return true;
			}

			// Wrapped text must begin with a name character; an unwrapped bracket that does not
			// match its closer has already returned false.
			if (opener != '(')
				return false;

			return first == '_' || char.IsLetterOrDigit (first);
		}

		return false;
	}

	internal static object DeserializeObject(string x) {
		return DeserializeObject (x, null);
	}

	/// <summary>
	/// A single forward scan with a stack of open containers: brackets push and pop, ':' ends a
	/// key, and ',' or a closing bracket ends a value. Leaf values reach the tree as raw strings,
	/// so "\"a\"" keeps its quotes and 12 stays "12" unless converter changes them.
	/// </summary>
	internal static object DeserializeObject(string json, Func<string, object> converter) {
		if (!string.IsNullOrEmpty (json))
			json = ConvertDateLiterals (json);
		else
			return null;

		object root = null;
		// The top of the stack is the container that receives each finished value.
		List<JsonContainer> stack = new List<JsonContainer> ();
		bool inString = false;
		string key = null;
		object value = null;

		// start is where the current key or value text begins, or -1 just after a container
		// closes; closingQuote is the index of the most recent closing quote.
		int start = 0, closingQuote = 0, index = 0;
		char current;
		bool escaped;
		int back;
		JsonContainer container = null;
		while (index < json.Length) {
			current = json[index];

			if (inString) {
				// A quote closes the string only when an even number of backslashes precede it: in
				// \" the quote is escaped, in \\" it is not.
				if (current == '"') {
					escaped = false;
					for (back = index - 1; back >= 0 && json[back] == '\\'; back--)
						escaped = !escaped;

					if (!escaped) {
						inString = false;
						closingQuote = index;
					}
				}

				index++;
				continue;
			}

			switch (current) {
			case '"':
				inString = true;
				break;
			case '[':
			case '{':
				// The new container goes into its parent at once, under the pending key, so it is
				// filled in place as the scan goes on. The first container's collection becomes
				// the result.
				container = new JsonContainer (current == '[');
				if (stack.Count != 0)
					stack[stack.Count - 1].AddValue (key, container);
				else
					root = container.Value;

				stack.Add (container);
				start = index + 1;
				// The key is cleared so that a key from an outer object is not reused inside the
				// new container.
				key = null;
				break;
			case ':':
				// The key is the trimmed text before the colon; a leading quote and the final
				// character are dropped, and escapes in keys are not decoded.
				key = json.Substring (start, index - start).Trim ();

				if (key.StartsWith ("\"", StringComparison.Ordinal))
					key = key.Substring (1, key.Length - 2);

				start = index + 1;
				break;
			case ',':
			case ']':
			case '}':
				// After a container closes, start is set to -1, so a following ',' or closing
				// bracket does not add an empty value for the container just ended; nor does the
				// closing bracket of an empty container.
				if (start > 0 && (current == ',' || json.Substring (start, index - start).Trim ().Length > 0)) {
					// A quoted value is cut right after its closing quote; closingQuote is only
					// greater than start when that quote belongs to the current value.
					if (closingQuote > start)
						value = json.Substring (start, closingQuote + 1 - start);
					else
						value = json.Substring (start, index - start).TrimEnd ();

					// An unquoted null becomes a real null and is never passed to the converter.
					if ((string)value == "null") {
						value = null;
					} else {
						value = UnescapeString ((string)value);
						if (converter != null)
							value = converter.Invoke ((string)value);
					}

					stack[stack.Count - 1].AddValue (key, value);
				}

				if (current == ',') {
					start = index + 1;
				} else {
					stack.RemoveAt (stack.Count - 1);
					start = -1;
				}
				break;
			}

			index++;
		}

		// When the text holds no bracket, the date-converted text itself is returned, so "42"
		// comes back as the string "42".
		if (root == null)
			return json;

		return root;
	}

	/// <summary>
	/// Rewrites {y:YYYY,m:M,d:D} literals to M/D/YYYY and, when the text ends in ')', strips a
	/// name( prefix and the closing ')'.
	/// </summary>
	internal static string ConvertDateLiterals(string x) {
		if (string.IsNullOrEmpty (x))
			return x;

		if (x.IndexOf ("{y:", StringComparison.Ordinal) >= 0)
			x = Regex.Replace (x, @"\{y:(\d{4}),m:(\d\d?),d:(\d\d?)\}", "$2/$3/$1", RegexOptions.None);

		if (!x.EndsWith (")", StringComparison.Ordinal))
			return x;

		string inner = x.Substring (0, x.Length - 1).TrimEnd ();
		int position = 0;
		char last = inner[inner.Length - 1];

		// IndexOf finds the first "([" or "({"; at position 0 nothing is stripped and the text is
		// returned with its parentheses.
		if (last == ']')
			position = inner.IndexOf ("([", StringComparison.Ordinal);
		else if (last == '}')
			position = inner.IndexOf ("({", StringComparison.Ordinal);
		else
			return x;

		if (position > 0)
			x = inner.Substring (position + 1);

		return x;
	}

	/// <summary>
	/// Returns null when the value at the path is missing or is not a list.
	/// </summary>
	internal static IList<object> QueryList(object root, object[] path) {
		object result = QueryValue (root, path);

		return result as IList<object>;
	}

	internal static IDictionary<string, object> QueryDictionary(object root, object[] path) {
		object result = QueryValue (root, path);

		return result as IDictionary<string, object>;
	}

	/// <summary>
	/// Walks the path one step at a time: lists need a boxed int index, and dictionaries need a
	/// string key. Any other element type throws an InvalidCastException. An empty path returns
	/// root; a missing key, an index past the end or a scalar part-way along gives null.
	/// </summary>
	internal static object QueryValue(object root, object[] path) {
		object current = root;
		int step = 0;
		object segment;
		int position;
		IList<object> list;
		IDictionary<string, object> dictionary;
		while (step < path.Length) {
			segment = path[step];

			if (current == null)
				return null;

			if ((list = current as IList<object>) != null) {
				if ((position = (int)segment) >= list.Count)
					return null;

				current = list[position];
			} else {
				if ((dictionary = current as IDictionary<string, object>) == null || !dictionary.TryGetValue ((string)segment, out current))
					return null;
			}

			step++;
		}

		return current;
	}

	internal static void PrintObject(object value) {
		PrintObject (value, null, "");
	}

	/// <summary>
	/// Prints two spaces of indent per level, "name {" or "name [" for containers and "name:value"
	/// for scalars. Null values print nothing at all.
	/// </summary>
	static void PrintObject(object value, string name, string indent) {
		if (value == null)
			return;

		IDictionary<string, object> dictionary = value as IDictionary<string, object>;
		if (dictionary != null) {
			Console.WriteLine ("{0}{1}{{", indent, name + (string.IsNullOrEmpty (name) ? "" : " "));

			foreach (KeyValuePair<string, object> entry in dictionary) {
				PrintObject (entry.Value, entry.Key, indent + "  ");
			}

			Console.WriteLine ("{0}}}", indent);
			return;
		}

		IList<object> list = value as IList<object>;
		if (list != null) {
			Console.WriteLine ("{0}{1}[", indent, name + (string.IsNullOrEmpty (name) ? "" : " "));

			foreach (object item in list) {
				PrintObject (item, null, indent + "  ");
			}

			Console.WriteLine ("{0}]", indent);
			return;
		}

		if (!string.IsNullOrEmpty (name))
			Console.WriteLine ("{0}{1}:{2}", indent, name, value);
		else
			Console.WriteLine ("{0}{1}", indent, value);
	}

	internal static void PrintFlat(object value, bool padded) {
		PrintFlat (value, null, "", padded);
	}

	/// <summary>
	/// Prints one line per leaf, its name made of the keys joined by underscores. For lists only
	/// the first element is followed, as index 0, so {"a":{"b":1},"c":[{"d":2}]} prints a_b and
	/// c_0_d. An empty list falls through and is printed as a leaf.
	/// </summary>
	static void PrintFlat(object value, string name, string prefix, bool padded) {
		if (value == null)
			return;

		IDictionary<string, object> dictionary = value as IDictionary<string, object>;
		if (dictionary != null) {
			foreach (KeyValuePair<string, object> entry in dictionary) {
				PrintFlat (entry.Value, entry.Key, string.Format (CultureInfo.InvariantCulture, "{0}{1}{2}", 
					prefix, name, (string.IsNullOrEmpty (name) && string.IsNullOrEmpty (prefix) ? "" : "_")), padded);
			}

			return;
		}

		IList<object> list = value as IList<object>;
		if (list != null) {
			if (list.Count > 0) {
				PrintFlat (list[0], null, 
					string.Format (CultureInfo.InvariantCulture, "{0}{1}{2}{3}", 
						prefix, name, (string.IsNullOrEmpty (name) && string.IsNullOrEmpty (prefix) ? "" : "_"), 
						0), padded);

				return;
			}
		}

		// padded left-aligns the name in 49 columns and prints the value after it; otherwise only
		// the name is printed.
		if (padded)
			Console.WriteLine ("{0,-49} {1}", (prefix + name), value);
		else
			Console.WriteLine ("{0}", (prefix + name));
	}

	internal static void MergeInto(IDictionary<string, object> target, IDictionary<string, object> source) {
		MergeInto (target, source, true);
	}

	/// <summary>
	/// Copies source into target one level deep. Objects inside lists become key_index_field entries, for
	/// example items_0_name. Nested object fields become key_field entries. Deeper levels are
	/// dropped, and an empty nested object is stored as null.
	/// </summary>
	internal static void MergeInto(IDictionary<string, object> target, IDictionary<string, object> source, bool flattenLists) {
		IList<object> list;
		int position;
		object item;
		IDictionary<string, object> itemDictionary;
		IDictionary<string, object> nested;

		foreach (KeyValuePair<string, object> entry in source) {
			// Null values are copied as they are; each write replaces any existing target entry
			// with the same key.
			if (entry.Value == null) {
				target[entry.Key] = entry.Value;
				continue;
			}

			if ((list = entry.Value as IList<object>) != null) {
				// Without list flattening, list entries are left out of target entirely.
				if (!flattenLists)
					continue;

				for (position = 0; position < list.Count; position++) {
					item = list[position];

					// Only dictionary items are flattened, so a list of plain scalars adds nothing
					// to target.
					if (item == null || item is IList<object>)
						continue;

					if ((itemDictionary = item as IDictionary<string, object>) == null)
						continue;

					foreach (KeyValuePair<string, object> field in itemDictionary) {
						if (field.Value is IList<object> || field.Value is IDictionary<string, object>)
							continue;

						target[entry.Key + "_" + position.ToString ("G", CultureInfo.InvariantCulture) + "_" + field.Key] = field.Value;
					}
				}

				continue;
			}

			nested = entry.Value as IDictionary<string, object>;
			if (nested == null) {
				// Scalars keep their own key.
				target[entry.Key] = entry.Value;
				continue;
			}

			if (nested.Count == 0) {
				target[entry.Key] = null;
				continue;
			}

			foreach (KeyValuePair<string, object> field in nested) {
				if (field.Value is IList<object> || field.Value is IDictionary<string, object>)
					continue;

				target[entry.Key + "_" + field.Key] = field.Value;
			}
		}
	}

	internal static void ParseInto(string json, IDictionary<string, object> target, IList<string> stripPrefixes) {
		ParseInto (json, target, stripPrefixes, null, null);
	}

	/// <summary>
	/// Collects flattened string values first, then converts each with ParseScalar, which also
	/// strips the quotes that the string overload leaves on.
	/// </summary>
	internal static void ParseInto(string json, IDictionary<string, object> target, IList<string> stripPrefixes, IList<string> includePrefixes, IList<string> excludePrefixes) {
		Dictionary<string, string> values = new Dictionary<string, string> ();

		ParseInto (json, values, stripPrefixes, includePrefixes, excludePrefixes);

		foreach (KeyValuePair<string, string> entry in values) {
			target[entry.Key] = ParseScalar (entry.Value);
		}
	}

	internal static void ParseInto(string json, IDictionary<string, string> target, IList<string> stripPrefixes) {
		ParseInto (json, target, stripPrefixes, null, null);
	}

	/// <summary>
	/// Does nothing unless IsPlainToken accepts the text. For {"a":{"b":1},"c":[5,6]} the target
	/// gets a_b, c_0 and c_1 with the values "1", "5" and "6". Names repeated in the text overwrite
	/// earlier ones.
	/// </summary>
	internal static void ParseInto(string json, IDictionary<string, string> target, IList<string> stripPrefixes, IList<string> includePrefixes, IList<string> excludePrefixes) {
		if (string.IsNullOrEmpty (json))
			return;

		if (!IsPlainToken (json))
			return;

		json = ConvertDateLiterals (json);

		List<PathSegment> path = new List<PathSegment> ();
		bool inString = false;

		int start = 0, index = 0;
		char current;
		bool escaped;
		int back;
		PathSegment segment;
		string name, value;
		bool include;
		while (index < json.Length) {
			current = json[index];

			// Any unescaped quote toggles the in-string state, so separators inside strings are
			// ignored.
			if (current == '"') {
				escaped = false;
				for (back = index - 1; back >= 0 && json[back] == '\\'; back--)
					escaped = !escaped;

				if (!escaped)
					inString = !inString;

				index++;
				continue;
			}

			if (inString) {
				index++;
				continue;
			}

			switch (current) {
			case '[':
			case '{':
				// PathPrefix captures the parent's name, which comes from its current key or
				// index, when the level opens.
				segment = new PathSegment () {
					PathPrefix = path.Count == 0 ? "" : path[path.Count - 1].Name + "_"
				};

				if (current == '[')
					segment.IsIndexed = true;

				path.Add (segment);
				start = index + 1;
				break;
			case ':':
				name = json.Substring (start, index - start).Trim ();

				if (name.StartsWith ("\"", StringComparison.Ordinal))
					name = name.Substring (1, name.Length - 2);

				path[path.Count - 1].Key = name;
				start = index + 1;
				break;
			case ',':
			case ']':
			case '}':
				if (start > 0 && (current == ',' || json.Substring (start, index - start).Trim ().Length > 0)) {
					name = path[path.Count - 1].Name;
					include = true;

					// Prefixes are matched ordinally against the full flattened name. Exclusion is
					// checked first; a non-null include list then requires a match, so a list of
					// only empty entries excludes everything.
					if (excludePrefixes != null) {
						foreach (string excluded in excludePrefixes) {
							if (string.IsNullOrEmpty (excluded))
								continue;

							if (name.StartsWith (excluded, StringComparison.Ordinal)) {
								include = false;
								break;
							}
						}
					}

					if (include && includePrefixes != null) {
						include = false;
						foreach (string included in includePrefixes) {
							if (string.IsNullOrEmpty (included))
								continue;

							if (name.StartsWith (included, StringComparison.Ordinal)) {
								include = true;
								break;
							}
						}
					}

					if (include) {
						if (stripPrefixes != null) {
							// Only the first matching non-empty prefix is removed.
							foreach (string stripped in stripPrefixes) {
								if (string.IsNullOrEmpty (stripped))
									continue;

								if (name.StartsWith (stripped, StringComparison.Ordinal)) {
									name = name.Remove (0, stripped.Length);
									break;
								}
							}
						}

						value = json.Substring (start, index - start);
						value = UnescapeString (value);
						target[name] = value;
					}
				}

				if (current == ',') {
					// Moves an array level on to the next index; object levels ignore Index
					// because their Name uses Key.
					path[path.Count - 1].Index++;
					start = index + 1;
				} else {
					path.RemoveAt (path.Count - 1);
					start = -1;
				}
				break;
			}

			index++;
		}
	}

	/// <summary>
	/// Like ParseScalar, but a lone "-" (quoted or not) means no value.
	/// </summary>
	internal static object ParseOptionalValue(string x) {
		object y = ParseScalar (x);

		if ("-".Equals (y))
			return null;

		return y;
	}

	/// <summary>
	/// Tries, in order: null, empty, literals, special number words, quote removal, /Date(ms)/,
	/// dates, int, long, double, then percent. Text that matches none of these is returned trimmed
	/// and unquoted.
	/// </summary>
	internal static object ParseScalar(string x) {
		int dash, dot, intValue;
		long longValue, milliseconds;
		double number, percent;
		DateTime roundtrip, exact;

		if (string.IsNullOrEmpty (x))
			return null;

		x = x.Trim ();

		if (string.IsNullOrEmpty (x))
			return string.Empty;

		if (string.Equals (x, "null", StringComparison.Ordinal))
			return null;

		if ("true".Equals (x))
			return true;

		if ("false".Equals (x))
			return false;

		if (string.Equals (x, "NaN", StringComparison.Ordinal) || string.Equals (x, "Infinity", StringComparison.Ordinal)
			|| string.Equals (x, "+inf%", StringComparison.Ordinal) || string.Equals (x, "Infinity%", StringComparison.Ordinal))
			return x;

		if (x.Length > 1 && x.StartsWith ("\"", StringComparison.Ordinal) && x.EndsWith ("\"", StringComparison.Ordinal)) {
			x = x.Substring (1, x.Length - 2);

			if (string.IsNullOrEmpty (x))
				return string.Empty;
		}

		// "\/Date(" is 7 characters and ")\/" is 3, so "\/Date(1000)\/" gives epoch plus 1 second;
		// anything but an integer between them makes long.Parse throw.
		if (x.Length > 1 && x.StartsWith ("\\/Date(", StringComparison.OrdinalIgnoreCase) && x.EndsWith (")\\/", StringComparison.Ordinal)) {
			milliseconds = long.Parse (x.Substring (7, x.Length - 10), NumberStyles.Integer, CultureInfo.InvariantCulture);
			return UnixEpoch.AddMilliseconds (milliseconds);
		}

		dash = x.IndexOf ('-');
		// A dash at index 0 is a minus sign, so negative numbers skip date parsing.
		if (dash > 0) {
			if (x.Length > 10 && x[10] == 'T') {
				if (DateTime.TryParse (x, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out roundtrip))
					return roundtrip;
			} else if (DateTime.TryParseExact (x, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out exact))
				return exact;
		}

		dot = x.IndexOf ('.');
		// Text with no dot, or one starting with a dot, tries int then long. Thousands separators
		// are allowed: "1,234" gives 1234, and "2147483648" overflows int and becomes a long.
		if (dot <= 0) {
			if (x.Length <= 10 && int.TryParse (x, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite 
				| NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out intValue))
				return intValue;

			if (long.TryParse (x, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite 
				| NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out longValue))
				return longValue;
		}

		if (double.TryParse (x, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign 
			| NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, 
			CultureInfo.InvariantCulture, out number)) {
			// Nine or more characters after the dot round to 4 places: "0.123456789" gives 0.1235,
			// while "0.12345678" is kept as it is.
			if (dot > 0 && dot + 9 < x.Length)
				return Math.Round (number, 4);

			return number;
		}

		// "12.5%" gives 0.125.
		if (x.EndsWith ("%", StringComparison.Ordinal) && 
			double.TryParse (x.Substring (0, x.Length - 1), NumberStyles.Number, 
				CultureInfo.InvariantCulture, out percent))
			return percent / 100d;

		return x;
	}

	/// <summary>
	/// Treats long, int or integer-string input as seconds since the epoch; other values are
	/// returned unchanged, and a non-integer string throws.
	/// </summary>
	internal static object ConvertUnixTime(object x) {
		long seconds;
		if (x is long) {
			return UnixEpoch.AddSeconds ((long)x);
		} else if (x is int) {
			return UnixEpoch.AddSeconds ((int)x);
		} else if (x is string) {
			seconds = long.Parse ((string)x, NumberStyles.Integer, CultureInfo.InvariantCulture);
			return UnixEpoch.AddSeconds (seconds);
		}

		return x;
	}

	internal static long ToUnixTime(DateTime x) {
		// The cast drops fractional seconds.
		return (long)x.Subtract (UnixEpoch).TotalSeconds;
	}

	internal static string SerializeToString(object value) {
		StringBuilder sb = new StringBuilder ();
		WriteValue (sb, value);

		return sb.ToString ();
	}

	/// <summary>
	/// Dictionaries become objects and IList&lt;object&gt; values become arrays; anything else goes
	/// through ToJsonLiteral. A comma follows each item and the last one is removed afterwards.
	/// </summary>
	static void WriteValue(StringBuilder sb, object value) {
		if (value == null) {
			sb.Append ("null");
			return;
		}

		IDictionary<string, object> dictionary = value as IDictionary<string, object>;
		if (dictionary != null) {
			sb.Append ('{');

			if (dictionary.Count > 0) {
				foreach (KeyValuePair<string, object> entry in dictionary) {
					sb.Append (EscapeString (entry.Key));
					sb.Append (':');
					WriteValue (sb, entry.Value);
					sb.Append (',');
				}

				sb.Remove (sb.Length - 1, 1);
			}

			sb.Append ('}');
			return;
		}

		IList<object> list = value as IList<object>;
		if (list != null) {
			sb.Append ('[');

			if (list.Count > 0) {
				foreach (object item in list) {
					WriteValue (sb, item);
					sb.Append (',');
				}

				sb.Remove (sb.Length - 1, 1);
			}

			sb.Append (']');
			return;
		}

		sb.Append (ToJsonLiteral (value));
	}

	/// <summary>
	/// index must lie within the bounds of the dimension it selects; values are written with
	/// ToJsonLiteral.
	/// </summary>
	internal static string SerializeMatrixRow(object[,] matrix, int index, bool byColumn) {
		int row, column;
		StringBuilder builder = new StringBuilder ();

		builder.Append ("[");

		// byColumn reads column index down all rows; otherwise it reads row index across all columns.
		if (byColumn) {
			for (row = matrix.GetLowerBound (0); row <= matrix.GetUpperBound (0); row++) {
				// Anything beyond "[" in the builder means an element is already written and needs
				// a separator.
				if (builder.Length > 1)
					builder.Append (",");

				builder.Append (ToJsonLiteral (matrix[row, index]));
			}
		} else {
			for (column = matrix.GetLowerBound (1); column <= matrix.GetUpperBound (1); column++) {
				if (builder.Length > 1)
					builder.Append (",");

				builder.Append (ToJsonLiteral (matrix[index, column]));
			}
		}

		builder.Append ("]");

		return builder.ToString ();
	}

	/// <summary>
	/// Booleans are written as 1 and 0, which ParseScalar later reads back as ints. DateTime values
	/// become quoted text with milliseconds and an offset, and unlisted types fall back to
	/// ToString.
	/// </summary>
	internal static string ToJsonLiteral(object x) {
		if (x == null)
			return "null";

		Type type = x.GetType ();
		if (IsStringType (type))
			return EscapeString (x.ToString ());
		else if (IsIntegerType (type))
			return Convert.ToString (x, CultureInfo.InvariantCulture);
		else if (IsDecimalType (type))
			return Convert.ToString (x, CultureInfo.InvariantCulture);
		else if (IsDateTimeType (type))
			return "\"" + ((DateTime)x).ToString ("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffzzz", CultureInfo.InvariantCulture) + "\"";
		else if (IsBooleanType (type))
			return (bool)x ? "1" : "0";
		else
			return x.ToString ();
	}

	internal static string EscapeString(string x) {
		if (x == null)
			return "null";

		// Backslashes are doubled first so the backslashes added by the later replacements are not
		// doubled again; '/' is escaped as well.
		return "\"" + x.Replace ("\\", "\\\\").Replace ("/", "\\/").Replace ("\"", "\\\"")
			.Replace ("\r", "\\r").Replace ("\n", "\\n").Replace ("\f", "\\f").Replace ("\t", "\\t") + "\"";
	}

	internal static string UnescapeString(string x) {
		if (x == null)
			return null;

		if (string.Equals (x, "null", StringComparison.Ordinal))
			return null;

		return Regex.Replace (x.Trim ().Replace ("\\\\", EscapePlaceholder).Replace ("\\r", "\r").Replace ("\\n", "\n")
			.Replace ("\\f", "\f").Replace ("\\t", "\t")
			.Replace ("\\/", "/").Replace ("\\\"", "\""), @"\\u([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32 (m.Groups[1].Value, 16)).ToString ())
			.Replace (EscapePlaceholder, "\\");
	}

	/// <summary>
	/// char counts as a string type, so ToJsonLiteral quotes it.
	/// </summary>
	internal static bool IsStringType(Type x) {
		return x == typeof (string) || x == typeof (char);
	}

	/// <summary>
	/// sbyte is not in this set, so it reaches the ToString fallback in ToJsonLiteral.
	/// </summary>
	internal static bool IsIntegerType(Type x) {
		return x == typeof (int) || x == typeof (long) || x == typeof (uint) || x == typeof (byte) 
			|| x == typeof (ushort) || x == typeof (ulong) || x == typeof (short);
	}

	internal static bool IsDecimalType(Type x) {
		return x == typeof (decimal) || x == typeof (double) || x == typeof (float);
	}

	internal static bool IsDateTimeType(Type x) {
		return x == typeof (DateTime);
	}

	internal static bool IsBooleanType(Type x) {
		return x == typeof (bool);
	}

	/// <summary>
	/// Holds either a list or a dictionary, fixed at construction. Arrays append and ignore the
	/// key; objects store under the key, the last duplicate wins, and a value with a null or empty
	/// key is dropped.
	/// </summary>
	private class JsonContainer {
		readonly bool isArray;
		readonly IDictionary<string, object> dictionary;
		readonly IList<object> list;

		public JsonContainer(bool isArray) {
			this.isArray = isArray;
			if (isArray)
				list = new List<object> ();
			else
				dictionary = new Dictionary<string, object> ();
		}

		/// <summary>
		/// Stores the child's own collection, so values added to the child later also appear in the
		/// parent.
		/// </summary>
		internal void AddValue(string key, JsonContainer container) {
			if (isArray) {
				list.Add (container.Value);
			} else if (!string.IsNullOrEmpty (key)) {
				dictionary[key] = container.Value;
			}
		}

		internal void AddValue(string key, object value) {
			if (isArray) {
				list.Add (value);
			} else if (!string.IsNullOrEmpty (key)) {
				dictionary[key] = value;
			}
		}

		internal object Value {
			get {
				if (isArray)
					return list;
				return dictionary;
			}
		}
	}

	/// <summary>
	/// One open nesting level in ParseInto; Name is PathPrefix followed by Index for arrays or by
	/// Key for objects.
	/// </summary>
	[DebuggerDisplay ("{Name}")]
	private class PathSegment {
		internal string PathPrefix, Key;
		internal bool IsIndexed;
		/// <summary>
		/// Incremented by ParseInto at each ',' on this level.
		/// </summary>
		internal int Index;

		internal string Name {
			get {
				if (IsIndexed)
					return PathPrefix + Index.ToString ("G", CultureInfo.InvariantCulture);
				else
					return PathPrefix + Key;
			}
		}
	}
}
