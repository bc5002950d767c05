/*
 * Splits a string into tokens on demand by moving a cursor through it. Each ReadToken call
 * collects a run of characters and stops at the first bracket, comma or colon, which sets Kind and
 * is consumed, while Text returns the run before it. Quoted strings are skipped whole through
 * SkipQuoted, and a run that reaches the end of input reports Whitespace.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

internal class JsonTokenizer
{
	private string _input;

	private readonly StringBuilder _text;

	private int _position;

	private int _tokenStart;

	private int _tokenEnd;
	
	private readonly int _lastIndex;
	
	private JsonTokenKind _tokenKind;

	internal string Input
	{
		get { return this._input; }
		set { this._input = value; }
	}
	
	internal JsonTokenKind Kind
	{
		get { return this._tokenKind; }

		private set { this._tokenKind = value; }
	}

	internal JsonTokenizer(string text)
	{
		this.Input = text;
		this._text = new StringBuilder(text);
		this.Kind = JsonTokenKind.Bof;
		this._lastIndex = this._text.Length - 1;
		// Starting one before the first character lets the increment at the top of ReadToken land
		// on index 0.
		this._position = -1;
	}

	internal string Text => this.Input.Substring(this._tokenStart, this._tokenEnd - this._tokenStart);
	
	internal bool ReadToken()
	{
		if (this._position >= this._lastIndex)
		{
			this.Kind = JsonTokenKind.Eof;
			return false;
		}

		this._position++;
		this._tokenStart = this._position;

		if (this._text[this._position] == ' ')
		{
			while (this._position < this._lastIndex && this._text[this._position] == ' ')
			{
				this._tokenStart = this._position + 1;
				this._position++;
			}

			if (this._tokenStart == this._lastIndex && this._text[this._position] == ' ')
			{
				this.Kind = JsonTokenKind.Eof;
				this._tokenEnd = this._tokenStart;
				return false;
			}
		}

		this._tokenEnd = this._position;

		// For "a :" the run "a" is collected and the space before ':' is skipped without extending
		// the token, so the call ends with Kind Colon and Text "a". For "{" Kind is OpenCurly and
		// Text is empty.
		while (this._position <= this._lastIndex)
		{
			char ch = this._text[this._position];
			switch (ch)
			{
				case '{':
					this.Kind = JsonTokenKind.OpenCurly;
					return true;

				case '}':
					this.Kind = JsonTokenKind.CloseCurly;
					return true;

				case '[':
					this.Kind = JsonTokenKind.OpenSquare;
					return true;

				case ']':
					this.Kind = JsonTokenKind.CloseSquare;
					return true;

				case '(':
					this.Kind = JsonTokenKind.OpenRound;
					return true;

				case ')':
					this.Kind = JsonTokenKind.CloseRound;
					return true;

				case ',':
					this.Kind = JsonTokenKind.Comma;
					return true;

				case ':':
					this.Kind = JsonTokenKind.Colon;
					return true;

				case '"':
				case '\'':
					if (!this.SkipQuoted(ch))
					{
						// An unterminated quote still makes ReadToken return true, but SkipQuoted
						// has set Kind to ValueError.
						return true;
					}

					break;

				case ' ':
					while (this._position < this._lastIndex && this._text[this._position + 1] == ' ')
					{
						this._position++;
					}

					if (this._position < this._lastIndex)
					{
						char nextChar = this._text[this._position + 1];
						if (nextChar == ')' || nextChar == ',' || nextChar == ':' || nextChar == ']' || nextChar == '}')
						{
							this._position++;
							continue;
						}
					}

					this.Kind = JsonTokenKind.Whitespace;
					return true;
			}

			this._position++;
			this._tokenEnd = this._position;
		}

		this.Kind = JsonTokenKind.Whitespace;
		return true;
	}

	internal bool SkipQuoted(char quote)
	{
		this._position++;
		while (this._position <= this._lastIndex)
		{
			// A double quote preceded by a backslash does not close the string, while for single
			// quotes every match closes it.
			if (this._text[this._position] == quote
				&& (this._text[this._position - 1] != '\\' || quote != '"'))
			{
				break;
			}

			this._position++;
		}

		this._tokenEnd = this._position;
		if (this._position > this._lastIndex)
		{
			this.Kind = JsonTokenKind.ValueError;
			return false;
		}

		return true;
	}
}
