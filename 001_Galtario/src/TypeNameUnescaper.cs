/*
 * Strips one pair of matching square brackets, backticks or double quotes from a name and
 * collapses doubled closing delimiters inside into single ones. Any other name comes back
 * unchanged.
 */
using System;

internal sealed class TypeNameUnescaper
{
    private TypeNameUnescaper() { }

    internal static string Unescape(string name)
    {
        // Null and empty input both give null, not an empty string.
        if(string.IsNullOrEmpty(name)){
            return null;
        }
        // Two-character names such as "[]" are returned whole, never stripped to empty.
        if(name.Length <= 2){
            return name;
        }
        if(name.StartsWith("[", StringComparison.Ordinal) && name.EndsWith("]", StringComparison.Ordinal)){
            // For example, "[a]]b]" becomes "a]b".
            return name.Substring(1, name.Length - 2).Replace("]]", "]");
        }
        if(name.StartsWith("`", StringComparison.Ordinal) && name.EndsWith("`", StringComparison.Ordinal)){
            return name.Substring(1, name.Length - 2).Replace("``", "`");
        }
        if(name.StartsWith("\"", StringComparison.Ordinal) && name.EndsWith("\"", StringComparison.Ordinal)){
            return name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
        }
        return name;
    }
}
