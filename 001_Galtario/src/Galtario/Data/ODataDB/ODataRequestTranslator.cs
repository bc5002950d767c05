namespace Galtario.Data.ODataDB {
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Turns the address of a read request into the command of a QueryRequest.
    /// </summary>
    internal class ODataRequestTranslator {
        private readonly QueryRequest request;

        internal ODataRequestTranslator(QueryRequest request) {
            this.request = request;
        }

        /// <summary>
        /// Splits a path segment such as Orders, Orders(5), Orders('a''b') or Orders(Id=5,Kind='x')
        /// into its name and its arguments. Positional arguments get an empty name. Quoted values
        /// become strings, true/false booleans, null null, and numbers long, decimal or double.
        /// Returns false for an empty name, a missing closing parenthesis or an unclosed quote.
        /// </summary>
        internal static bool TryParseFunctionCall(string segment, out string name, IList<KeyValuePair<string, object>> arguments) {
            name = segment;
            if (string.IsNullOrEmpty(segment)) return false;
            int open = segment.IndexOf('(');
            if (open < 0) return true;
            name = segment.Substring(0, open);
            if (name.Length == 0 || !segment.EndsWith(")", StringComparison.Ordinal)) return false;

            string text = segment.Substring(open + 1, segment.Length - open - 2);
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= text.Length; i++) {
                if (i < text.Length && text[i] == '\'') {
                    quoted = !quoted;
                } else if (i == text.Length || (text[i] == ',' && !quoted)) {
                    if (quoted) return false;
                    string part = text.Substring(start, i - start).Trim();
                    start = i + 1;
                    if (part.Length == 0) {
                        if (i == text.Length && arguments.Count == 0) break;
                        return false;
                    }
                    string key = string.Empty;
                    int equals = part.IndexOf('=');
                    if (equals > 0 && !part.StartsWith("'", StringComparison.Ordinal)) {
                        key = part.Substring(0, equals).Trim();
                        part = part.Substring(equals + 1).Trim();
                    }
                    arguments.Add(new KeyValuePair<string, object>(key, ParseLiteral(part)));
                }
            }
            return true;
        }

        private static object ParseLiteral(string text) {
            if (text.Length > 1 && text.StartsWith("'", StringComparison.Ordinal) && text.EndsWith("'", StringComparison.Ordinal))
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            if (string.Equals(text, "null", StringComparison.Ordinal)) return null;
            if (string.Equals(text, "true", StringComparison.Ordinal)) return true;
            if (string.Equals(text, "false", StringComparison.Ordinal)) return false;
            long whole;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole)) return whole;
            decimal exact;
            if (decimal.TryParse(text.TrimEnd('m', 'M'), NumberStyles.Number, CultureInfo.InvariantCulture, out exact)) return exact;
            double real;
            if (double.TryParse(text.TrimEnd('d', 'D', 'f', 'F'), NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return real;
            return text;
        }
    }
}
