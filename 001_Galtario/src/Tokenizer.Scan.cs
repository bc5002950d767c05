using System;

internal partial class Tokenizer
{
    /// <summary>
    /// Splits text into tokens. Whitespace separates tokens and is dropped. Parentheses, braces,
    /// commas, dots, semicolons and arithmetic signs are tokens of their own, a run of comparison
    /// signs ("=", "&lt;=", "&lt;&gt;", "=&gt;") is one token, and a quoted part stays inside its
    /// token whole. A "--" comment is one token up to the line end. A colon belongs to the word,
    /// so ":name", "https:" and "5::int" stay together, and so does the "=" of ":=".
    /// </summary>
    private void Scan()
    {
        quoteChar = '\x0000';
        tokenStart = 0;
        if (text == null)
        {
            return;
        }

        for (position = 0; position < text.Length; position++)
        {
            char c = text[position];
            // A token ends where comparison signs meet other characters.
            if (tokenStart < position && IsComparison(c) != IsComparison(text[tokenStart]) && !(c == '=' && text[position - 1] == ':'))
            {
                AddTokenBeforePosition();
            }

            switch (c)
            {
                case ' ':
                case '\t':
                case '\r':
                case '\n':
                    AddTokenBeforePosition();
                    tokenStart = position + 1;
                    break;
                case '.':
                    // The dot of a number such as 3.14 stays inside the number.
                    if (tokenStart < position && char.IsDigit(text[tokenStart]))
                    {
                        break;
                    }

                    AddTokenBeforePosition();
                    AddTokenThroughPosition();
                    break;
                case '-':
                    AddTokenBeforePosition();
                    if (position + 1 < text.Length && text[position + 1] == '-')
                    {
                        int end = text.IndexOfAny(new[] { '\r', '\n' }, position);
                        position = (end < 0 ? text.Length : end) - 1;
                    }

                    AddTokenThroughPosition();
                    break;
                case '(':
                case ')':
                case '{':
                case '}':
                case ',':
                case ';':
                case '+':
                case '*':
                case '/':
                case '%':
                    AddTokenBeforePosition();
                    AddTokenThroughPosition();
                    break;
                case '\'':
                    SkipQuoted('\'');
                    break;
                case '"':
                    quoteChar = '"';
                    SkipQuoted('"');
                    break;
                case '[':
                    quoteChar = ']';
                    SkipQuoted(']');
                    break;
                case '`':
                    quoteChar = '`';
                    SkipQuoted('`');
                    break;
            }
        }

        AddTokenBeforePosition();
    }

    private static bool IsComparison(char c)
    {
        return c == '=' || c == '<' || c == '>' || c == '!';
    }

    /// <summary>
    /// Moves position to the closing quote; a doubled closing quote is part of the text. Without a
    /// closing quote the rest of the text is taken.
    /// </summary>
    private void SkipQuoted(char closing)
    {
        position++;
        while (position < text.Length)
        {
            if (text[position] == closing)
            {
                if (position + 1 < text.Length && text[position + 1] == closing)
                {
                    position++;
                }
                else
                {
                    return;
                }
            }

            position++;
        }

        position = text.Length - 1;
    }
}
