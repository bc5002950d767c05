/*
 * Splits command text into a token list and reads dotted names of up to three parts from such
 * lists. Tokenize rescans only when the text differs from the previous call and reuses one shared
 * list. The two Add helpers cut a token from tokenStart up to position and then move tokenStart
 * on.
 */
using System;
using System.Collections.Generic;

internal partial class Tokenizer
{

    private string text;
    private readonly List<string> tokens = new List<string>();
    private char quoteChar;
    private int tokenStart;
    private int position;

    /// <summary>
    /// An unset (NUL) quote character reads as a double quote.
    /// </summary>
    internal char QuoteChar => quoteChar == '\x0000' ? '\x0022' : quoteChar;

    internal IList<string> Tokenize(string commandText)
    {
        // Identical text returns the previous tokens without rescanning.
        if (!string.Equals(text, commandText, StringComparison.Ordinal))
        {
            text = commandText;

            do
            {
                tokens.Clear();

                Scan();
            }
            while (false);
        }

        // This is the shared list, so a later call with different text changes it.
        return tokens;
    }

    /// <summary>
    /// With tokenStart 2 and position 4, three characters are added and the next token starts at 5.
    /// </summary>
    private void AddTokenThroughPosition()
    {
        if (tokenStart <= position)
        {
            do
            {
                tokens.Add(text.Substring(tokenStart, position - tokenStart + 1));
            }
            while (false);
        }

        tokenStart = position + 1;
    }

    /// <summary>
    /// Excludes the character at position, so the next token starts on it.
    /// </summary>
    private void AddTokenBeforePosition()
    {
        if (tokenStart < position)
        {
            do
            {
                tokens.Add(text.Substring(tokenStart, position - tokenStart));
            }
            while (false);
        }

        tokenStart = position;
    }


    /// <summary>
    /// For tokens a . b . c at index 0, this gives "a.b.c". An index past the end gives null.
    /// </summary>
    internal static string ReadQualifiedName(IList<string> tokenList, int index)
    {
        if (index < tokenList.Count)
        {
            if (index < tokenList.Count - 2)
            {
                if (tokenList[index + 1] == ".")
                {
                    if (index < tokenList.Count - 4 && tokenList[index + 3] == ".")
                    {
                        return tokenList[index] + "." + tokenList[index + 2] + "." + tokenList[index + 4];
                    }

                    return tokenList[index] + "." + tokenList[index + 2];
                }
            }

            return tokenList[index];
        }

        return null;
    }

    /// <summary>
    /// Returns the index just after the name ReadQualifiedName would read, or -1 past the end.
    /// </summary>
    internal static int SkipQualifiedName(IList<string> tokenList, int index)
    {
        if (index < tokenList.Count)
        {
            if (index < tokenList.Count - 2)
            {
                if (tokenList[index + 1] == ".")
                {
                    if (index < tokenList.Count - 4 && tokenList[index + 3] == ".")
                    {
                        return index + 5;
                    }

                    return index + 3;
                }
            }

            return index + 1;
        }

        return -1;
    }
}
