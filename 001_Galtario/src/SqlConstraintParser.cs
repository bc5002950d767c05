/*
 * Splits SQL table and index definitions into parts and extracts column and constraint details
 * from them. An instance walks the parenthesised body of a table definition one top-level,
 * comma-separated segment at a time, keeping its position in the shared start and end indexes.
 * MoveNextSegment must succeed before each CurrentSegment call. Static helpers classify a segment
 * by its first word and write the parsed details into the caller's ref parameters and lists. They
 * handle columns, primary-key and unique constraints, foreign keys and CREATE INDEX statements.
 */
using System;
using System.Collections.Generic;

internal class SqlConstraintParser
{
     private readonly string text;

     /// <summary>
     /// Index of the current segment's first character.
     /// </summary>
     private int start;

     /// <summary>
     /// Index of the delimiter that ends the current segment: a comma, or the last character of the
     /// text. That character is excluded from the segment.
     /// </summary>
     private int end;

     internal SqlConstraintParser(string sql)
     {
          this.text = sql;
          this.Initialize();
     }

     /// <summary>
     /// Sets end to one before the first '(' so that the first MoveNextSegment starts on that
     /// parenthesis. Empty text leaves both indexes at 0, so the first MoveNextSegment returns
     /// false.
     /// </summary>
     private void Initialize()
     {
          if (!string.IsNullOrEmpty(this.text))
          {
               this.start = this.text.IndexOf('(');
               this.end = this.start - 1;
          }
     }

     /// <summary>
     /// Finds the next segment by taking the next comma as its end, then moving the end past any
     /// comma that falls inside nested parentheses. For "(a INTEGER, b NUMERIC(10,2), c TEXT)" the
     /// second segment first ends at the comma inside "(10,2)". The ')' after 2 lies beyond that
     /// comma, so the end moves to the following comma. The last segment has no comma and ends at
     /// the final character, which drops the closing ')'.
     /// </summary>
     internal bool MoveNextSegment()
     {
          int open;
          int close;
          this.start = this.end + 1;
          if (this.start >= this.text.Length)
          {
               return false;
          }
          // Steps over the character just past the previous end: the opening '(' on the first
          // call.
          this.start++;
          this.end = this.text.IndexOf(',', this.start);
          if (this.end < 0)
          {
               this.end = this.text.Length - 1;
          }
          open = this.text.IndexOf('(', this.start);
          while (open > 0 && open < this.end)
          {
               close = this.text.IndexOf(')', open);
               if (close > this.end)
               {
                    this.end = this.text.IndexOf(',', close);
                    if (this.end < 0)
                    {
                         this.end = this.text.Length - 1;
                    }
               }
               open = this.text.IndexOf('(', close);
          }
          return true;
     }

     /// <summary>
     /// Returns the text between start and the end delimiter, without the delimiter, with
     /// surrounding whitespace trimmed.
     /// </summary>
     internal string CurrentSegment()
     {
          return this.text.Substring(this.start, this.end - this.start).Trim();
     }

     /// <summary>
     /// Returns the first character of the enum member name, e.g. "P" for PrimaryKey. Unknown and
     /// Unique both give "U".
     /// </summary>
     internal static string FirstLetter(SqlConstraintParser.ConstraintType type)
     {
          return type.ToString().Substring(0, 1);
     }

     /// <summary>
     /// Classifies a segment by its first word, compared case-insensitively. Any other first word
     /// is taken as a column definition. A null or empty segment, or one whose first space is at
     /// index 0 or absent, gives Unknown.
     /// </summary>
     internal static SqlConstraintParser.SqlPartKind ParseKind(string segment)
     {
          if (!string.IsNullOrEmpty(segment))
          {
               int space = segment.IndexOf(' ');
               if (space > 0)
               {
                    string keyword = segment.Substring(0, space).ToUpperInvariant();
                    if (keyword == "CONSTRAINT")
                    {
                         return SqlConstraintParser.SqlPartKind.Constraint;
                    }
                    if (keyword == "CHECK")
                    {
                         return SqlConstraintParser.SqlPartKind.Check;
                    }
                    if (keyword == "PRIMARY")
                    {
                         return SqlConstraintParser.SqlPartKind.PrimaryKey;
                    }
                    if (keyword == "FOREIGN")
                    {
                         return SqlConstraintParser.SqlPartKind.ForeignKey;
                    }
                    if (keyword == "UNIQUE")
                    {
                         return SqlConstraintParser.SqlPartKind.Unique;
                    }
                    return SqlConstraintParser.SqlPartKind.Column;
               }
          }
          return SqlConstraintParser.SqlPartKind.Unknown;
     }

     /// <summary>
     /// Splits the definition on single spaces: the first word is the name and the second is the
     /// type. "VARCHAR(50)" gives type VARCHAR with length 50, because the type contains "char".
     /// "DECIMAL(10,2)" gives precision 10 and scale 2. "INT(4)" gives precision 4. Size values
     /// that fail to parse leave those outputs unchanged.
     /// </summary>
     internal static void ParseColumn(string definition, ref string name, ref string dataType, ref long? length, ref int? precision, ref int? scale, ref bool isPrimaryKey, ref bool isAutoIncrement, ref bool isNullable)
     {
          int open;
          string[] parts = definition.Split(' ', StringSplitOptions.None);
          name = SqlConstraintParser.Unquote(parts[0]);
          if (!string.IsNullOrEmpty(parts[1]))
          {
               dataType = parts[1];
               open = parts[1].IndexOf('(');
               if (open >= 0)
               {
                    dataType = parts[1].Substring(0, open).TrimEnd();
                    if (parts[1].EndsWith(")", StringComparison.Ordinal))
                    {
                         string[] sizes = parts[1].Substring(0, parts[1].Length - 1).Substring(open + 1).Trim().Split(',', StringSplitOptions.None);
                         if (sizes.Length == 2)
                         {
                              int number;
                              if (int.TryParse(sizes[0], out number))
                              {
                                   precision = number;
                              }
                              if (int.TryParse(sizes[1], out number))
                              {
                                   scale = number;
                              }
                         }
                         else
                         {
                              long value;
                              if (long.TryParse(sizes[0], out value))
                              {
                                   if (dataType.IndexOf("char", StringComparison.OrdinalIgnoreCase) >= 0 || dataType.IndexOf("string", StringComparison.OrdinalIgnoreCase) >= 0)
                                   {
                                        length = value;
                                   }
                                   else
                                   {
                                        precision = (int)value;
                                   }
                              }
                         }
                    }
               }
          }
          // Keywords are only honoured after index 0, so they never match the column name
          // position. The primary-key and auto-increment flags are only ever set to true here, so
          // the caller's starting values must be false.
          if (definition.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) > 0)
          {
               isPrimaryKey = true;
          }
          isNullable = definition.IndexOf("NOT NULL", StringComparison.OrdinalIgnoreCase) <= 0;
          if (definition.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) > 0)
          {
               isAutoIncrement = true;
          }
          // A primary-key or auto-increment column is reported as not nullable even without NOT
          // NULL.
          if (isPrimaryKey || isAutoIncrement)
          {
               isNullable = false;
          }
     }

     /// <summary>
     /// Handles UNIQUE and PRIMARY KEY constraints, optionally named. Whitespace is normalised
     /// first, and the type is reset to Unknown, which also ends parsing early.
     /// </summary>
     internal static void ParseConstraintColumns(string tableName, string definition, ref SqlConstraintParser.ConstraintType type, ref string name, IList<string> columns)
     {
          int position;
          definition = SqlConstraintParser.NormalizeWhitespace(definition);
          type = SqlConstraintParser.ConstraintType.Unknown;
          // The search for a named UNIQUE begins at index 11, the length of "CONSTRAINT ". The
          // same offset is used to cut off that prefix below.
          position = definition.IndexOf(" UNIQUE ", Math.Min(11, definition.Length), StringComparison.OrdinalIgnoreCase);
          if (position > 0)
          {
               type = SqlConstraintParser.ConstraintType.Unique;
          }
          else if (definition.StartsWith("UNIQUE ", StringComparison.OrdinalIgnoreCase))
          {
               position = 0;
               type = SqlConstraintParser.ConstraintType.Unique;
          }
          else
          {
               position = definition.IndexOf(" PRIMARY ", StringComparison.OrdinalIgnoreCase);
               if (position > 0)
               {
                    type = SqlConstraintParser.ConstraintType.PrimaryKey;
               }
               else if (definition.StartsWith("PRIMARY", StringComparison.OrdinalIgnoreCase))
               {
                    position = 0;
                    type = SqlConstraintParser.ConstraintType.PrimaryKey;
               }
          }
          if (type == SqlConstraintParser.ConstraintType.Unknown)
          {
               return;
          }
          // For "CONSTRAINT pk_x PRIMARY KEY (id)" the keyword is found at 15. The text before it
          // is "CONSTRAINT pk_x", and from index 11 that leaves "pk_x". An unnamed constraint,
          // including a UNIQUE one, is given the name "pk_" plus the table name.
          if (position <= 11)
          {
               name = "pk_" + tableName;
          }
          else
          {
               name = definition.Substring(0, position).Trim().Substring(11)
                    .Trim();
          }
          // Columns are read from the first parenthesised list after the keyword. A missing '(' or
          // ')' leaves the columns list untouched.
          position = definition.IndexOf('(', position);
          if (position < 0)
          {
               return;
          }
          int close = definition.IndexOf(')', position);
          if (close < 0)
          {
               return;
          }
          position++;
          string[] names = definition.Substring(position, close - position).Split(',', StringSplitOptions.None);
          for(int i=0;i < names.Length;i++)
          {
               columns.Add(SqlConstraintParser.Unquote(names[i].Trim()));
          }
     }

     /// <summary>
     /// Splits on parentheses into at most five pieces. For "FOREIGN KEY (a, b) REFERENCES t2 (x,
     /// y)" this gives: local columns "a, b", then " REFERENCES t2 ", then referenced columns "x,
     /// y". The table is the word after the first space in the trimmed third piece. Columns are
     /// paired by index, so the referenced list needs at least as many entries as the local list.
     /// </summary>
     internal static void ParseForeignKey(string tableName, string definition, ref string name, IList<string> columns, ref string referencedTable, IList<string> referencedColumns)
     {
          char[] parentheses = new char[]
          {
               '(',
               ')'
          };
          char[] space = new char[]
          {
               ' '
          };

          string[] pieces = definition.Split(parentheses, 5, StringSplitOptions.None);
          string[] columnNames = pieces[1].Split(',', StringSplitOptions.None);
          referencedTable = SqlConstraintParser.Unquote(pieces[2].Trim().Split(space, 2, StringSplitOptions.None)[1]);
          string[] referencedNames = pieces[3].Split(',', StringSplitOptions.None);
          name = "fk_" + tableName + "_" + referencedTable;
          for(int i=0;i < columnNames.Length;i++)
          {
               columns.Add(SqlConstraintParser.Unquote(columnNames[i].Trim()));
               referencedColumns.Add(SqlConstraintParser.Unquote(referencedNames[i].Trim()));
          }
     }

     /// <summary>
     /// For "CREATE UNIQUE INDEX ix ON t (a, b)" the type is Unique because " UNIQUE " appears
     /// after index 0. The name is "ix" and the columns are a and b. The type is set before the
     /// later early returns, so it stays set even when the name or columns are not found. Null or
     /// empty SQL changes nothing.
     /// </summary>
     internal static void ParseIndex(string sql, ref SqlConstraintParser.ConstraintType type, ref string name, IList<string> columns)
     {
          int position;
          if (!string.IsNullOrEmpty(sql))
          {
               sql = sql.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
               type = SqlConstraintParser.ConstraintType.Index;
               if (sql.IndexOf(" UNIQUE ", StringComparison.OrdinalIgnoreCase) > 0)
               {
                    type = SqlConstraintParser.ConstraintType.Unique;
               }
               position = sql.IndexOf(" INDEX ", StringComparison.OrdinalIgnoreCase);
               if (position < 0)
               {
                    return;
               }
               // Skips past " INDEX ", which is 7 characters, so the text now begins with the
               // index name.
               sql = sql.Substring(position + 7).Trim();
               position = sql.IndexOf(" ON ", StringComparison.OrdinalIgnoreCase);
               if (position < 0)
               {
                    return;
               }
               name = sql.Substring(0, position).Trim();
               position = sql.IndexOf('(', position);
               if (position < 0)
               {
                    return;
               }
               int close = sql.IndexOf(')', position);
               if (close < 0)
               {
                    return;
               }
               position++;
               string[] names = sql.Substring(position, close - position).Split(',', StringSplitOptions.None);
               for(int i=0;i < names.Length;i++)
               {
                    columns.Add(SqlConstraintParser.Unquote(names[i].Trim()));
               }
          }
     }

     internal static string Unquote(string name)
     {
          return TypeNameHelper.Unquote(name);
     }

     /// <summary>
     /// Replaces each CR, LF and tab with one space. The string length stays the same, so index
     /// offsets computed on the result line up with the input.
     /// </summary>
     internal static string NormalizeWhitespace(string text)
     {
          return text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
     }

     /// <summary>
     /// Kind of constraint or index reported through the ref type parameters of the constraint and
     /// index parsers.
     /// </summary>
     internal enum ConstraintType
     {
          Unknown,
          PrimaryKey,
          Unique,
          ForeignKey,
          Index
     }

     /// <summary>
     /// Kind of table-body segment returned by ParseKind.
     /// </summary>
     internal enum SqlPartKind
     {
          Unknown,
          Column,
          PrimaryKey,
          ForeignKey,
          Constraint,
          Check,
          Unique
     }
}
