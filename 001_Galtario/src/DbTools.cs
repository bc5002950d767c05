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
  internal static void SniffImage(ref object x, ref string y)
  {
    byte[] images; int ib;
    if(x != null) {
      if(x is byte[]) {
        images = (byte[])x; FindSignature(images, out ib, out y); x = SkipPrefix(images, ib);
        if(ib > 0)
          y = GetMimeType((byte[])x);
      }
    }
  }
  private static readonly string JpegSignature = "\xff\xd8\xff";
  private static readonly string PngSignature = "\x89" + "PNG\r\n\x1a\n";
  private const string GifSignature = "GIF8";
  private static readonly string TiffSignature = "II\x2a\0";
  private const string BmpSignature = "BM";
  private static void FindSignature(byte[] x, out int y, out string z)
  {
    System.Text.Encoding ib = System.Text.Encoding.UTF7;
    string str = ib.GetString(x, 0, Math.Min(300, x.Length)); string cut300 = str.Substring(0, Math.Min(300, str.Length));
    string[] signatures = { BmpSignature, JpegSignature, PngSignature, GifSignature, TiffSignature }; int iter; string coef; int position;
    for(iter = 0;iter < signatures.Length;iter++) {
      coef = signatures[iter]; position = cut300.IndexOf(coef, System.StringComparison.Ordinal);
      if(position < 0)
        continue;
      y = position;
      if(coef == JpegSignature) {
        z = "image/jpeg";
        return;
      } if(coef == PngSignature) {
        z = "image/png";
        return;
      } if(coef == GifSignature) {
        z = "image/gif";
        return;
      } if(coef == TiffSignature) {
        z = "image/tiff";
        return;
      } if(coef == BmpSignature) {
        z = "image/bmp";
        return;
      }
    }
    z = null; y = 0;
  }
  private static byte[] SkipPrefix(byte[] x, int y)
  {
    if(x == null)return null; else if(y <= 0 || y >= x.Length) return x;
    using(MemoryStream ms = new MemoryStream(x, y, x.Length - y))
      return ms.ToArray();
  }
  internal static string ReadFileFormat(string x)
  {
    byte[] y = new byte[8];
    using(BinaryReader br = new BinaryReader(new FileStream(x, FileMode.Open, FileAccess.Read)))
      br.Read(y, 0, y.Length);
    return GetImageFormat(y);
  }

  private static string ToHexPrefix(byte[] x)
  {
    int ix = Math.Min(8, x.Length); StringBuilder sb = new StringBuilder();
    for(int i = 0;i < ix;i++)
      sb.Append(x[i].ToString("X2"));
    return sb.ToString().ToUpperInvariant();
  }
  internal static string GetImageFormat(byte[] x)
  {
    string y = ToHexPrefix(x);
    return GetImageFormat(y);
  }
  private static string GetImageFormat(string x)
  {
    if(x.StartsWith("FFD8FF", System.StringComparison.Ordinal)) { return "JPG"; } else if(x.StartsWith("89504E470D0A1A0A", System.StringComparison.Ordinal)) { return "PNG"; } else if(x.StartsWith("474946", System.StringComparison.Ordinal)) {
      return "GIF";
    } else if(x.StartsWith("424D", System.StringComparison.Ordinal)) {
      return "BMP";
    } else if(x.StartsWith("49492A", System.StringComparison.Ordinal)) {
      return "TIFF";
    } else { return null; }
  }

  internal static string GetMimeType(byte[] x)
  {
    string y = ToHexPrefix(x);
    return GetMimeType(y);
  }

  private static string GetMimeType(string x)
  {
    if(x.StartsWith("FFD8FF", System.StringComparison.Ordinal)) { return "image/jpeg"; } else if(x.StartsWith("89504E470D0A1A0A", System.StringComparison.Ordinal)) { return "image/png"; } else if(x.StartsWith("474946", System.StringComparison.Ordinal)) {
      return "image/gif";
    } else if(x.StartsWith("424D", System.StringComparison.Ordinal)) {
      return "image/bmp";
    } else if(x.StartsWith("49492A", System.StringComparison.Ordinal)) {
      return "image/tiff";
    } else { return null; }
  }
}
internal class SearchClauseBuilder
{
  internal SearchClauseBuilder(string x, System.Collections.Generic.IList<string> y)
  {
    QueryParser parser;
    columns = y; parser = new QueryParser(x, true); _ = parser.HasErrors; Filter = BuildClause(parser.Root);
  }

  private string BuildClause(QueryNode k)
  {
    string i; bool isanon; string coef;
    FormulaTokenKind exj = k.NodeType; switch(exj) { case FormulaTokenKind.Value: i = (string)k.Value; break; case FormulaTokenKind.UnaryOperator: return string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", k.Value, this.BuildClause(k.Children[0])); case FormulaTokenKind.BinaryOperator: return string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}{3}{4}{1} {2}", this.BuildClause(k.Children[0]), k.Value, this.BuildClause(k.Children[1]), global::System.Environment.NewLine, "    "); case FormulaTokenKind.Function:
        if(string.IsNullOrEmpty((string)k.Value)) {
          return "(" + this.BuildClause(k.Children[0]) + ")";
        } throw new global::System.Exception(); default: throw new global::System.Exception(); }
    if(i.StartsWith("\"", global::System.StringComparison.Ordinal) && i.EndsWith("\"", global::System.StringComparison.Ordinal)) i = i.Substring(1, i.Length - 2);
    i = i.Replace("'", "''");
    if(columns.Count == 1) {
      return columns[0] + " LIKE '%" + i + "%'";
    } global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder(); string surround = "("; isanon = true; var item = this.columns.GetEnumerator(); using(item) { while(item.MoveNext()) { coef = item.Current; sb.Append(surround); sb.Append(coef + " LIKE '%" + i + "%'"); if(isanon) { surround = " OR "; isanon = false; } } } sb.Append(")"); return sb.ToString();
  }

  private string filter;
  internal string Filter { get { return this.filter; } set { this.filter = value; } }
  private readonly System.Collections.Generic.IList<string> columns;
}
