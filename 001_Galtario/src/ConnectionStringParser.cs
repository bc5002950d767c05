using System;
using System.Collections.Generic;

#pragma warning disable CA1416
#pragma warning disable CS1591
#pragma warning disable CS8602
#pragma warning disable CS8604
internal static class ConnectionStringParser
{
    #region init

    internal static string? FindFirstValue(string? x, IList<string> y)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return null;
        foreach (string c in y)
        {
            n = GetValue(x, c);
            if (!string.IsNullOrEmpty(n)) return n;
        }
        return null;
    }
    internal static bool FindBoolValue(string? x, IList<string> y)
    {
        string? n = null;
        bool isReqd = false;
        string? f = null;
        if (string.IsNullOrEmpty(x)) return false;
        foreach (string c in y)
        {
            n = GetValue(x, c);
            if (!string.IsNullOrEmpty(n))
            {
                f = n.ToUpperInvariant();
                if (f == "TRUE" || f == "YES")
                {
                    isReqd = true;
                }
                else
                {
                    isReqd = false;
                }
                return isReqd;
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the value after key y, trimmed, or empty when y is absent or has no value; never
    /// returns null.
    /// </summary>
    private static string GetValue(string x, string y)
    {
        // Keys are found by case-insensitive substring search with no boundary check, so the first
        // occurrence wins even inside another key; "Server=" also matches within "ServerName=",
        // and "Port=" within "OtherPort=".
        int z = x.IndexOf(y, StringComparison.OrdinalIgnoreCase);
        if (z < 0) return string.Empty;
        x = x.Substring(z + y.Length).Trim();
        if (string.IsNullOrEmpty(x)) return string.Empty;
        // A value starting with a quote or brace runs to the next matching closer and may then
        // contain semicolons; an unclosed quote or brace gives empty rather than the rest of the
        // string.
        if (x[0] == '"')
        {
            if (x.Length == 1) return string.Empty;
            if (x.IndexOf('"', 1) < 0) return string.Empty;
            x = x.Substring(1, x.IndexOf('"', 1) - 1).Trim();
        }
        else if (x[0] == '{')
        {
            if (x.Length == 1) return string.Empty;
            if (x.IndexOf('}', 1) < 0) return string.Empty;
            x = x.Substring(1, x.IndexOf('}', 1) - 1).Trim();
        }
        else if (x.IndexOf(';') >= 0)
        {
            x = x.Substring(0, x.IndexOf(';')).Trim();
        }
        // Strips one trailing quote left when the whole connection string ends in a quote, e.g. an
        // unquoted last value followed by a closing quote.
        if (x.EndsWith("\"", StringComparison.Ordinal)) x = x.Substring(0, x.Length - 1).Trim();
        return x;
    }
    public static string? GetDataSource(string x)
    {
        if (string.IsNullOrEmpty(x)) return null;
        if (x.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Data Source=");
        return null;
    }

    public static string? GetServerName(string x)
    {
        if (string.IsNullOrEmpty(x)) return null;
        // The ODBC checks require "IBM DB2 ODBC" at an index above 0, so a string that starts with
        // that text falls through to the generic Driver= rule.
        if (x.IndexOf("IBM DB2 ODBC", StringComparison.OrdinalIgnoreCase) > 0 && x.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Hostname=");
        if (x.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Server=");
        if (x.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Server=");
        if (x.IndexOf("IBMDADB2", StringComparison.OrdinalIgnoreCase) > 0 && x.IndexOf("Provider=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Location=");
        // The Oracle descriptor test must come before Server= and Data Source=, because a
        // descriptor often sits inside Data Source= and would otherwise be returned whole.
        if (x.IndexOf("(DESCRIPTION=(ADDRESS_LIST=", StringComparison.OrdinalIgnoreCase) >= 0) return GetDescriptorServer(x);
        if (x.IndexOf("Server=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Server=");
        if (x.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Data Source=");
        // Account= is tested before Host=, and GetAccountHost still prefers Host= when both are
        // present.
        if (x.IndexOf("Account=", StringComparison.OrdinalIgnoreCase) >= 0) return GetAccountHost(x);
        if (x.IndexOf("Host=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Host=");
        return null;
    }
    private static string GetValueUntilParen(string x, string y)
    {
        string sn = GetValue(x, y);
        // Cuts at the first ')', so "HOST=db1)(PORT=1521)" yields "db1"; after the first cut no
        // ')' remains and the loop ends.
        while (sn.IndexOf(')') >= 0)
        {
            sn = sn.Substring(0, sn.IndexOf(')'));
        }
        return sn;
    }
    private static string? GetAccountHost(string x)
    {
        string? sn = null;
        string y = GetValueUntilParen(x, "Host=");
        if (!string.IsNullOrEmpty(y)) return y;
        sn = GetValueUntilParen(x, "Account=");
        if (string.IsNullOrEmpty(sn)) return null;
        // A bare account name gets the domain appended, e.g. "acme" becomes
        // "acme.snowflakecomputing.com"; a name that already ends with it is left alone.
        if (!sn.EndsWith(".snowflakecomputing.com", StringComparison.OrdinalIgnoreCase))
            sn += ".snowflakecomputing.com";
        return sn;
    }
    private static string GetDescriptorServer(string x)
    {
        string? po, svcn;
        string sn = GetValueUntilParen(x, "HOST=");
        po = GetValueUntilParen(x, "PORT=");
        svcn = GetValueUntilParen(x, "SERVICE_NAME=");
        // Port 1521 is omitted from the result: HOST=db1, PORT=1521, SERVICE_NAME=orcl gives
        // "db1/orcl", and PORT=1600 gives "db1:1600/orcl".
        if (string.Equals(po, "1521")) return $"{sn}/{svcn}";
        return $"{sn}:{po}/{svcn}";
    }
    public static string? GetDatabaseName(string x)
    {
        if (string.IsNullOrEmpty(x)) return null;
        if (x.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Database=");
        if (x.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Database=");
        if (x.IndexOf("IBMDADB2", StringComparison.OrdinalIgnoreCase) > 0) return GetValue(x, "Data Source=");
        if (x.IndexOf("Database=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Database=");
        if (x.IndexOf("Initial Catalog=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Initial Catalog=");
        if (x.IndexOf("Db=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(x, "Db=");
        return null;
    }
    public static string? ReplaceDatabaseName(string x, string y)
    {
        if (string.IsNullOrEmpty(x)) return x;
        if (x.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(x, "Database=", y);
        if (x.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(x, "Database=", y);
        // Under the IBMDADB2 provider, Data Source holds the database name, while Location holds
        // the server (see GetServerName).
        if (x.IndexOf("IBMDADB2", StringComparison.OrdinalIgnoreCase) > 0) return ReplaceValue(x, "Data Source=", y);
        if (x.IndexOf("Database=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(x, "Database=", y);
        if (x.IndexOf("Initial Catalog=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(x, "Initial Catalog=", y);
        // The lowercase key matters little because the search ignores case, but it is also the key
        // text that is rewritten.
        if (x.IndexOf("db=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(x, "db=", y);
        return x;
    }
    public static string? GetFilePath(string x)
    {
        string? cw = null;
        if (string.IsNullOrEmpty(x)) return null;
        string[] y = new string[] { "Data Source=" };
        string[] xw = new string[] { "dbq=" };
        string[] z = new string[] { "Initial File Name=", "AttachDbFileName=" };
        // For Jet, ACE and VFP OLE DB, the file lives in Data Source; the provider text must
        // appear after position 0.
        if (x.IndexOf("Microsoft.Jet.OLEDB.4.0", StringComparison.OrdinalIgnoreCase) > 0
            || x.IndexOf("Microsoft.ACE.OLEDB", StringComparison.OrdinalIgnoreCase) > 0
            || x.IndexOf("VFPOLEDB", StringComparison.OrdinalIgnoreCase) > 0)
        {
            for (int cby = 0; cby < y.Length; cby++)
            {
                cw = GetValue(x, y[cby]);
                if (!string.IsNullOrEmpty(cw)) return cw;
            }
            return null;
        }
        // ODBC text drivers are recognised by a "*.dbf", "*.xls" or "*.csv" extension pattern
        // inside the driver name, and carry the path in dbq=.
        if (x.IndexOf("*.dbf", StringComparison.OrdinalIgnoreCase) > 0
            || x.IndexOf("*.xls", StringComparison.OrdinalIgnoreCase) > 0
            || x.IndexOf("*.csv", StringComparison.OrdinalIgnoreCase) > 0)
        {
            for (int cbu = 0; cbu < xw.Length; cbu++)
            {
                cw = GetValue(x, xw[cbu]);
                if (!string.IsNullOrEmpty(cw)) return cw;
            }
            return null;
        }
        for (int cbv = 0; cbv < z.Length; cbv++)
        {
            cw = GetValue(x, z[cbv]);
            if (!string.IsNullOrEmpty(cw)) return cw;
        }
        // ".db" also matches ".dbf" or any "....db" server name, so Data Source is returned as a
        // path for any string containing it after position 0.
        if (x.IndexOf(".sdf", StringComparison.OrdinalIgnoreCase) > 0
            || x.IndexOf(".db", StringComparison.OrdinalIgnoreCase) > 0)
        {
            for (int cby = 0; cby < y.Length; cby++)
            {
                cw = GetValue(x, y[cby]);
                if (!string.IsNullOrEmpty(cw)) return cw;
            }
            return null;
        }
        return null;
    }
    public static string? GetUserId(string x)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return null;
        // Order matters, because "USER=" is also a substring of "USER ID=" text only when written
        // without space; UID= is tried first.
        string[] y = new string[] { "UID=", "USER ID=", "USERID=", "USER=", "UIC=" };
        string[] ao = y;
        for (int cbw = 0; cbw < ao.Length; cbw++)
        {
            string c = ao[cbw];
            n = GetValue(x, c);
            if (!string.IsNullOrEmpty(n)) return n;
        }
        return null;
    }
    public static string? ReplaceUserId(string x, string y)
    {
        string? cw = null;
        if (string.IsNullOrEmpty(x)) return null;
        // Only the first key that has a value is replaced; if none is set the string is returned
        // unchanged and no key is added.
        string[] n = new string[] { "UID=", "USER ID=", "USERID=", "USER=", "UIC=" };
        string[] cz = n;
        for (int cbx = 0; cbx < cz.Length; cbx++)
        {
            string c = cz[cbx];
            cw = GetValue(x, c);
            if (!string.IsNullOrEmpty(cw)) return ReplaceValue(x, c, y);
        }
        return x;
    }
    public static string? GetPassword(string x)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return null;
        string[] y = new string[] { "PWD=", "PASSWORD=" };
        string[] ao = y;
        for (int cbx = 0; cbx < ao.Length; cbx++)
        {
            string c = ao[cbx];
            n = GetValue(x, c);
            if (!string.IsNullOrEmpty(n)) return n;
        }
        return null;
    }
    public static string? ReplacePassword(string x, string y)
    {
        if (string.IsNullOrEmpty(x)) return null;
        string[] n = new string[] { "PWD=", "PASSWORD=" };
        string? a = null;
        string[] ao = n;
        for (int cbx = 0; cbx < ao.Length; cbx++)
        {
            string c = ao[cbx];
            a = GetValue(x, c);
            if (!string.IsNullOrEmpty(a)) return ReplaceValue(x, c, y);
        }
        return x;
    }
    private static string? ReplaceValue(string x, string y, string a)
    {
        string? n = GetValue(x, y);
        // The key and old value are searched as one piece, so a value quoted or braced in the
        // source does not match and the string is returned unchanged.
        int b = x.IndexOf(y + n, StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(n)) return x;
        if (b < 0) return x;
        // When the value is the last text, everything after the key is replaced; otherwise only
        // the old value's span is swapped, e.g. "Database=a;X=1" with "b" gives "Database=b;X=1".
        if (b + y.Length + n.Length == x.Length) return x.Substring(0, b + y.Length) + a;
        return x.Remove(b + y.Length, n.Length).Insert(b + y.Length, a);
    }
    public static bool UsesIntegratedSecurity(string x)
    {
        string? n = null;
        // An empty string counts as integrated security, yet a non-empty string with neither key
        // counts as not.
        if (string.IsNullOrEmpty(x)) return true;
        string[] y = new string[] { "Integrated Security=", "Trusted_Connection=" };
        string[] bm = y;
        for (int cby = 0; cby < bm.Length; cby++)
        {
            string b = bm[cby];
            n = GetValue(x, b);
            if (!string.IsNullOrEmpty(n)) return IsTruthyValue(n);
        }
        return false;
    }
    public static bool UsesEncryption(string x)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return false;
        string[] y = new string[] { "Encrypt=" };
        string[] bm = y;
        for (int cby = 0; cby < bm.Length; cby++)
        {
            string b = bm[cby];
            n = GetValue(x, b);
            if (!string.IsNullOrEmpty(n)) return IsTruthyValue(n);
        }
        return false;
    }
    public static bool TrustsServerCertificate(string x)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return false;
        string[] y = new string[] { "TrustServerCertificate=" };
        string[] bm = y;
        for (int cby = 0; cby < bm.Length; cby++)
        {
            string b = bm[cby];
            n = GetValue(x, b);
            if (!string.IsNullOrEmpty(n)) return IsTruthyValue(n);
        }
        return false;
    }
    internal static bool IsTruthyValue(string? x)
    {
        string? y = null;
        if (!string.IsNullOrEmpty(x))
        {
            y = x.ToUpperInvariant();
            // "SSPI" is accepted because Integrated Security takes it as a true value; everything
            // else, including "1", is false.
            if (y == "TRUE" || y == "YES" || y == "SSPI")
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        return false;
    }
    internal static string? GetCodePage(string x)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return null;
        // The leading semicolon keeps CodePage from matching at the very start of the string, and
        // rules out keys that end in "CodePage=".
        string[] y = new string[] { ";CodePage=" };
        string[] bm = y;
        for (int cby = 0; cby < bm.Length; cby++)
        {
            string b = bm[cby];
            n = GetValue(x, b);
            if (!string.IsNullOrEmpty(n)) return n;
        }
        return null;
    }
    public static string? GetPort(string x)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return null;
        string[] y = new string[] { "Port=" };
        string[] bm = y;
        for (int cby = 0; cby < bm.Length; cby++)
        {
            string b = bm[cby];
            n = GetValueUntilParen(x, b);
            if (!string.IsNullOrEmpty(n)) return n;
        }
        return null;
    }
    /// <summary>
    /// x is a server address, y a port and a a separator such as ":"; an existing port in x is
    /// dropped before y is added, and any path after '/' or '\' is kept. "host:1433/db" with "1500"
    /// and ":" gives "host:1500/db".
    /// </summary>
    internal static string ComposeFilePath(string x, string y, string a)
    {
        string? n = null;
        if (string.IsNullOrEmpty(x)) return a + y;
        // A separator at index 0 is not treated as a path start, so the whole string is kept as
        // the host.
        if (x.IndexOf('/') > 0)
        {
            n = x.Substring(x.IndexOf('/'));
            x = x.Substring(0, x.IndexOf('/'));
        }
        else if (x.IndexOf('\\') > 0)
        {
            n = x.Substring(x.IndexOf('\\'));
            x = x.Substring(0, x.IndexOf('\\'));
        }
        else
        {
            n = string.Empty;
        }
        if (x.IndexOf(a, StringComparison.Ordinal) > 0)
            x = x.Substring(0, x.IndexOf(a, StringComparison.Ordinal));
        return x + a + y + n;
    }
    internal static string? ExpandEnvironmentVariables(string x)
    {
        int i;
        int j;
        string? n;
        string? v;
        if (string.IsNullOrWhiteSpace(x))
            return x;
        // Only the first %NAME% pair is expanded; an unset or empty variable leaves the string
        // unchanged, and further pairs are not looked at.
        i = x.IndexOf('%');
        if (i < 0)
            return x;
        j = x.IndexOf('%', i + 1);
        if (j < 0)
            return x;
        n = x.Substring(i + 1, j - i - 1);
        v = System.Environment.GetEnvironmentVariable(n);
        if (string.IsNullOrEmpty(v))
            return x;
        return x.Remove(i, j - i + 1).Insert(i, v);
    }

    #endregion init

}
