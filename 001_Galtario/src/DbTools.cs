/*
 * Identifies image formats from their leading bytes, and turns a parsed search expression into a
 * SQL-style LIKE filter. ImageFormatDetector finds a known signature near the start of a byte
 * array, cuts off anything before it and reports a MIME type; its hex-prefix helpers map the first
 * eight bytes to a format name or MIME type. SearchClauseBuilder walks the QueryParser tree
 * recursively, matching each bare term against every column and rebuilding operators and groups
 * around those matches; Filter holds the result once the constructor returns.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text;

public sealed class ImageFormatDetector
{
  ImageFormatDetector() { }
  /// <summary>
  /// Both arguments are replaced in place, but only when data is a byte array; for any other value,
  /// or null, both are left as they were.
  /// </summary>
  internal static void SniffImage(ref object data, ref string contentType)
  {
    byte[] bytes; int offset;
    if(data != null) {
      if(data is byte[]) {
        bytes = (byte[])data; FindSignature(bytes, out offset, out contentType); data = SkipPrefix(bytes, offset);
        // When the signature was not at the very start, the type is worked out again from the
        // trimmed bytes' hex prefix, so the prefix table decides the result instead of the
        // signature loop.
        if(offset > 0)
          contentType = GetMimeType((byte[])data);
      }
    }
  }
  private static readonly string JpegSignature = "\xff\xd8\xff";
  private static readonly string PngSignature = "\x89" + "PNG\r\n\x1a\n";
  private const string GifSignature = "GIF8";
  private static readonly string TiffSignature = "II\x2a\0";
  private const string BmpSignature = "BM";
  /// <summary>
  /// Signatures are tried in array order, and the first one found anywhere in the first 300 decoded
  /// characters wins, even if another signature appears earlier in the text.
  /// </summary>
  private static void FindSignature(byte[] bytes, out int offset, out string mimeType)
  {
    System.Text.Encoding encoding = System.Text.Encoding.UTF7;
    string text = encoding.GetString(bytes, 0, Math.Min(300, bytes.Length)); string head = text.Substring(0, Math.Min(300, text.Length));
    string[] signatures = { BmpSignature, JpegSignature, PngSignature, GifSignature, TiffSignature }; int i; string signature; int position;
    for(i = 0;i < signatures.Length;i++) {
      signature = signatures[i]; position = head.IndexOf(signature, System.StringComparison.Ordinal);
      if(position < 0)
        continue;
      offset = position;
      if(signature == JpegSignature) {
        mimeType = "image/jpeg";
        return;
      } if(signature == PngSignature) {
        mimeType = "image/png";
        return;
      } if(signature == GifSignature) {
        mimeType = "image/gif";
        return;
      } if(signature == TiffSignature) {
        mimeType = "image/tiff";
        return;
      } if(signature == BmpSignature) {
        mimeType = "image/bmp";
        return;
      }
    }
    // With no match, mimeType is null and offset is 0, so SkipPrefix returns the input array
    // unchanged.
    mimeType = null; offset = 0;
  }
  private static byte[] SkipPrefix(byte[] bytes, int offset)
  {
    // For example, a 10-byte array with offset 3 gives a new 7-byte copy starting at index 3; an
    // out-of-range offset returns the original array.
    if(bytes == null)return null; else if(offset <= 0 || offset >= bytes.Length) return bytes;
    using(MemoryStream ms = new MemoryStream(bytes, offset, bytes.Length - offset))
      return ms.ToArray();
  }
  internal static string ReadFileFormat(string path)
  {
    // Only up to eight bytes are read; if the file is shorter, the remaining header bytes stay
    // zero.
    byte[] header = new byte[8];
    using(BinaryReader br = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
      br.Read(header, 0, header.Length);
    return GetImageFormat(header);
  }

  private static string ToHexPrefix(byte[] bytes)
  {
    // At most 16 hex digits are produced, for example 42 4D 36 gives "424D36", which
    // GetImageFormat maps to BMP.
    int count = Math.Min(8, bytes.Length); StringBuilder sb = new StringBuilder();
    for(int i = 0;i < count;i++)
      sb.Append(bytes[i].ToString("X2"));
    return sb.ToString().ToUpperInvariant();
  }
  internal static string GetImageFormat(byte[] bytes)
  {
    string hex = ToHexPrefix(bytes);
    return GetImageFormat(hex);
  }
  private static string GetImageFormat(string hex)
  {
    // Prefixes are compared ordinally against uppercase hex, and any prefix not listed gives null.
    if(hex.StartsWith("FFD8FF", System.StringComparison.Ordinal)) { return "JPG"; } else if(hex.StartsWith("89504E470D0A1A0A", System.StringComparison.Ordinal)) { return "PNG"; } else if(hex.StartsWith("474946", System.StringComparison.Ordinal)) {
      return "GIF";
    } else if(hex.StartsWith("424D", System.StringComparison.Ordinal)) {
      return "BMP";
    } else if(hex.StartsWith("49492A", System.StringComparison.Ordinal)) {
      return "TIFF";
    } else { return null; }
  }

  internal static string GetMimeType(byte[] bytes)
  {
    string hex = ToHexPrefix(bytes);
    return GetMimeType(hex);
  }

  private static string GetMimeType(string hex)
  {
    if(hex.StartsWith("FFD8FF", System.StringComparison.Ordinal)) { return "image/jpeg"; } else if(hex.StartsWith("89504E470D0A1A0A", System.StringComparison.Ordinal)) { return "image/png"; } else if(hex.StartsWith("474946", System.StringComparison.Ordinal)) {
      return "image/gif";
    } else if(hex.StartsWith("424D", System.StringComparison.Ordinal)) {
      return "image/bmp";
    } else if(hex.StartsWith("49492A", System.StringComparison.Ordinal)) {
      return "image/tiff";
    } else { return null; }
  }
}
internal class SearchClauseBuilder
{
  internal SearchClauseBuilder(string search, System.Collections.Generic.IList<string> searchColumns)
  {
    QueryParser parser;
    // The clause is built eagerly here, so a tree node the builder cannot handle throws from the
    // constructor.
    columns = searchColumns; parser = new QueryParser(search, true); _ = parser.HasErrors; Filter = BuildClause(parser.Root);
  }

  private string BuildClause(QueryNode node)
  {
    string term; bool isFirst; string column;
    // Binary nodes put a newline and four spaces between the left operand and the operator; a
    // Function node with an empty name is a plain parenthesised group, and any other node type
    // throws.
    switch(node.NodeType) { case FormulaTokenKind.Value: term = (string)node.Value; break; case FormulaTokenKind.UnaryOperator: return string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", node.Value, this.BuildClause(node.Children[0])); case FormulaTokenKind.BinaryOperator: return string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}{3}{4}{1} {2}", this.BuildClause(node.Children[0]), node.Value, this.BuildClause(node.Children[1]), global::System.Environment.NewLine, "    "); case FormulaTokenKind.Function:
        if(string.IsNullOrEmpty((string)node.Value)) {
          return "(" + this.BuildClause(node.Children[0]) + ")";
        } throw new global::System.Exception(); default: throw new global::System.Exception(); }
    if(term.StartsWith("\"", global::System.StringComparison.Ordinal) && term.EndsWith("\"", global::System.StringComparison.Ordinal)) term = term.Substring(1, term.Length - 2);
    // Doubling single quotes keeps the term inside its SQL string literal, so O'Brien becomes
    // O''Brien.
    term = term.Replace("'", "''");
    if(columns.Count == 1) {
      return columns[0] + " LIKE '%" + term + "%'";
    } global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder(); string separator = "("; isFirst = true; var enumerator = this.columns.GetEnumerator(); using(enumerator) { while(enumerator.MoveNext()) { column = enumerator.Current; sb.Append(separator); sb.Append(column + " LIKE '%" + term + "%'"); if(isFirst) { separator = " OR "; isFirst = false; } } } sb.Append(")"); return sb.ToString();
  }

  private string filter;
  internal string Filter { get { return this.filter; } set { this.filter = value; } }
  private readonly System.Collections.Generic.IList<string> columns;
}
