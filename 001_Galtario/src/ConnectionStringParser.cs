/*
 * Reads and rewrites single settings in database connection strings by plain text search rather
 * than a full key/value parse. Each public getter looks for marker text in the string to choose
 * which key to read, then calls GetValue, which finds the first case-insensitive occurrence of the
 * key and cuts out the value after it, honoring double-quoted and braced values. The replace
 * methods first read the current value through GetValue and then splice new text over it with
 * ReplaceValue, so a key whose value is empty is left untouched. Flag readers turn values into
 * booleans through IsTruthyValue or an inline TRUE/YES test. The class holds no state, so its
 * methods can be called in any order.
 */
using System;
using System.Collections.Generic;

#pragma warning disable CA1416
#pragma warning disable CS1591
#pragma warning disable CS8602
#pragma warning disable CS8604
internal static class ConnectionStringParser
{
    #region init

    /// <summary>
    /// Keys are tried in list order, not in the order they appear in the string, and the first key
    /// with a non-empty value wins; a key present with an empty value is skipped.
    /// </summary>
    internal static string? FindFirstValue(string? connectionString, IList<string> keys)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return null;
        foreach (string key in keys)
        {
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
    /// <summary>
    /// Only the first key with a non-empty value decides the result: "Yes" or "true" in any case
    /// gives true, and anything else, including "1" or "SSPI", gives false without trying later
    /// keys.
    /// </summary>
    internal static bool FindBoolValue(string? connectionString, IList<string> keys)
    {
        string? value = null;
        bool isTrue = false;
        string? upper = null;
        if (string.IsNullOrEmpty(connectionString)) return false;
        foreach (string key in keys)
        {
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value))
            {
                upper = value.ToUpperInvariant();
                if (upper == "TRUE" || upper == "YES")
                {
                    isTrue = true;
                }
                else
                {
                    isTrue = false;
                }
                return isTrue;
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the value after the key, trimmed, or empty when the key is absent or has no value;
    /// never returns null.
    /// </summary>
    private static string GetValue(string text, string key)
    {
        // Matching is a raw substring search that includes the '=' in the key, so "Server=" is
        // found wherever that text first occurs, with no check that it starts a key.
        int index = text.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (index < 0) return string.Empty;
        text = text.Substring(index + key.Length).Trim();
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Quoted and braced values are taken whole, so a ';' inside them does not end the value:
        // for key "Password=", the text "Password=\"a;b\";" yields "a;b", and "Driver={My
        // Driver};" yields "My Driver" for key "Driver=".
        if (text[0] == '"')
        {
            // An opening quote or brace with no closing one yields an empty string rather than the
            // rest of the text.
            if (text.Length == 1) return string.Empty;
            if (text.IndexOf('"', 1) < 0) return string.Empty;
            text = text.Substring(1, text.IndexOf('"', 1) - 1).Trim();
        }
        else if (text[0] == '{')
        {
            if (text.Length == 1) return string.Empty;
            if (text.IndexOf('}', 1) < 0) return string.Empty;
            text = text.Substring(1, text.IndexOf('}', 1) - 1).Trim();
        }
        else if (text.IndexOf(';') >= 0)
        {
            text = text.Substring(0, text.IndexOf(';')).Trim();
        }
        // A single trailing quote is dropped, so "Data Source=C:\x.mdb\"" gives "C:\x.mdb".
        if (text.EndsWith("\"", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 1).Trim();
        return text;
    }
    public static string? GetDataSource(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString)) return null;
        if (connectionString.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Data Source=");
        return null;
    }

    public static string? GetServerName(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString)) return null;
        // Order matters: the "IBM DB2 ODBC" test must run before the generic "Driver=" test, or
        // its host would be read from "Server=" instead of "Hostname=". The text must appear after
        // position 0 because the test is "> 0".
        if (connectionString.IndexOf("IBM DB2 ODBC", StringComparison.OrdinalIgnoreCase) > 0 && connectionString.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Hostname=");
        if (connectionString.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Server=");
        if (connectionString.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Server=");
        if (connectionString.IndexOf("IBMDADB2", StringComparison.OrdinalIgnoreCase) > 0 && connectionString.IndexOf("Provider=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Location=");
        // The address-descriptor form is tested before "Server=" and "Data Source=", because such
        // a descriptor is usually given as the Data Source value and would otherwise come back as
        // the whole descriptor text.
        if (connectionString.IndexOf("(DESCRIPTION=(ADDRESS_LIST=", StringComparison.OrdinalIgnoreCase) >= 0) return GetDescriptorServer(connectionString);
        if (connectionString.IndexOf("Server=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Server=");
        if (connectionString.IndexOf("Data Source=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Data Source=");
        // Account= is tested before Host=, and GetAccountHost still prefers Host= when both are
        // present.
        if (connectionString.IndexOf("Account=", StringComparison.OrdinalIgnoreCase) >= 0) return GetAccountHost(connectionString);
        if (connectionString.IndexOf("Host=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Host=");
        return null;
    }
    /// <summary>
    /// Cuts the value at the first ')', which pulls one field out of a parenthesized descriptor.
    /// The loop runs at most once, because the cut leaves no ')' behind.
    /// </summary>
    private static string GetValueUntilParen(string connectionString, string key)
    {
        string value = GetValue(connectionString, key);
        while (value.IndexOf(')') >= 0)
        {
            value = value.Substring(0, value.IndexOf(')'));
        }
        return value;
    }
    /// <summary>
    /// With no Host= value, the account name gets the fixed domain suffix appended unless it
    /// already ends with it, so Account=xy gives "xy.snowflakecomputing.com". An empty account
    /// gives null.
    /// </summary>
    private static string? GetAccountHost(string connectionString)
    {
        string? account = null;
        string host = GetValueUntilParen(connectionString, "Host=");
        if (!string.IsNullOrEmpty(host)) return host;
        account = GetValueUntilParen(connectionString, "Account=");
        if (string.IsNullOrEmpty(account)) return null;
        if (!account.EndsWith(".snowflakecomputing.com", StringComparison.OrdinalIgnoreCase))
            account += ".snowflakecomputing.com";
        return account;
    }
    /// <summary>
    /// For
    /// "(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(HOST=h1)(PORT=1521)))(CONNECT_DATA=(SERVICE_NAME=svc)))"
    /// this gives "h1/svc". Any other port is kept, so PORT=1522 gives "h1:1522/svc", and a missing
    /// port gives "h1:/svc".
    /// </summary>
    private static string GetDescriptorServer(string connectionString)
    {
        string? port, serviceName;
        string host = GetValueUntilParen(connectionString, "HOST=");
        port = GetValueUntilParen(connectionString, "PORT=");
        serviceName = GetValueUntilParen(connectionString, "SERVICE_NAME=");
        if (string.Equals(port, "1521")) return $"{host}/{serviceName}";
        return $"{host}:{port}/{serviceName}";
    }
    public static string? GetDatabaseName(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString)) return null;
        // ODBC strings (Driver= or DSN=) are checked first and always read Database=, even when
        // Initial Catalog= is also present.
        if (connectionString.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Database=");
        if (connectionString.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Database=");
        // For strings containing "IBMDADB2", the database name is read from Data Source=, and
        // ReplaceDatabaseName writes to the same key.
        if (connectionString.IndexOf("IBMDADB2", StringComparison.OrdinalIgnoreCase) > 0) return GetValue(connectionString, "Data Source=");
        if (connectionString.IndexOf("Database=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Database=");
        if (connectionString.IndexOf("Initial Catalog=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Initial Catalog=");
        if (connectionString.IndexOf("Db=", StringComparison.OrdinalIgnoreCase) >= 0) return GetValue(connectionString, "Db=");
        return null;
    }
    /// <summary>
    /// Uses the same marker order as GetDatabaseName, so the key that is replaced is the key that
    /// would be read. An empty input comes back as given, and a string with no matching key comes
    /// back unchanged.
    /// </summary>
    public static string? ReplaceDatabaseName(string connectionString, string databaseName)
    {
        if (string.IsNullOrEmpty(connectionString)) return connectionString;
        if (connectionString.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(connectionString, "Database=", databaseName);
        if (connectionString.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(connectionString, "Database=", databaseName);
        if (connectionString.IndexOf("IBMDADB2", StringComparison.OrdinalIgnoreCase) > 0) return ReplaceValue(connectionString, "Data Source=", databaseName);
        if (connectionString.IndexOf("Database=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(connectionString, "Database=", databaseName);
        if (connectionString.IndexOf("Initial Catalog=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(connectionString, "Initial Catalog=", databaseName);
        if (connectionString.IndexOf("db=", StringComparison.OrdinalIgnoreCase) >= 0) return ReplaceValue(connectionString, "db=", databaseName);
        return connectionString;
    }
    public static string? GetFilePath(string connectionString)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return null;
        string[] dataSourceKeys = new string[] { "Data Source=" };
        string[] dbqKeys = new string[] { "dbq=" };
        string[] fileKeys = new string[] { "Initial File Name=", "AttachDbFileName=" };
        // The provider markers must appear after position 0. When one is present, the path comes
        // only from Data Source=, and the branches below are not tried.
        if (connectionString.IndexOf("Microsoft.Jet.OLEDB.4.0", StringComparison.OrdinalIgnoreCase) > 0
            || connectionString.IndexOf("Microsoft.ACE.OLEDB", StringComparison.OrdinalIgnoreCase) > 0
            || connectionString.IndexOf("VFPOLEDB", StringComparison.OrdinalIgnoreCase) > 0)
        {
            for (int i = 0; i < dataSourceKeys.Length; i++)
            {
                value = GetValue(connectionString, dataSourceKeys[i]);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return null;
        }
        // Wildcard extensions like "*.dbf" mark a driver that takes a folder, so the path comes
        // from "dbq=" only.
        if (connectionString.IndexOf("*.dbf", StringComparison.OrdinalIgnoreCase) > 0
            || connectionString.IndexOf("*.xls", StringComparison.OrdinalIgnoreCase) > 0
            || connectionString.IndexOf("*.csv", StringComparison.OrdinalIgnoreCase) > 0)
        {
            for (int i = 0; i < dbqKeys.Length; i++)
            {
                value = GetValue(connectionString, dbqKeys[i]);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return null;
        }
        for (int i = 0; i < fileKeys.Length; i++)
        {
            value = GetValue(connectionString, fileKeys[i]);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        // This is reached only when neither Initial File Name= nor AttachDbFileName= has a value.
        // The ".db" test also matches any longer text that contains ".db".
        if (connectionString.IndexOf(".sdf", StringComparison.OrdinalIgnoreCase) > 0
            || connectionString.IndexOf(".db", StringComparison.OrdinalIgnoreCase) > 0)
        {
            for (int i = 0; i < dataSourceKeys.Length; i++)
            {
                value = GetValue(connectionString, dataSourceKeys[i]);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return null;
        }
        return null;
    }
    public static string? GetUserId(string connectionString)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return null;
        // The order is significant: "UID=" is tried before the longer spellings, and "USER=" comes
        // after "USER ID=" and "USERID=", so the first key in this list with a non-empty value is
        // used.
        string[] keys = new string[] { "UID=", "USER ID=", "USERID=", "USER=", "UIC=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
    /// <summary>
    /// Only the first key in the list with a non-empty value is rewritten. If no key has a value,
    /// the string comes back unchanged and no user id is added.
    /// </summary>
    public static string? ReplaceUserId(string connectionString, string userId)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return null;
        string[] keys = new string[] { "UID=", "USER ID=", "USERID=", "USER=", "UIC=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return ReplaceValue(connectionString, key, userId);
        }
        return connectionString;
    }
    public static string? GetPassword(string connectionString)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return null;
        string[] keys = new string[] { "PWD=", "PASSWORD=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
    /// <summary>
    /// As with ReplaceUserId, the password is replaced only where one already has a value. PWD=
    /// takes precedence over PASSWORD=.
    /// </summary>
    public static string? ReplacePassword(string connectionString, string password)
    {
        if (string.IsNullOrEmpty(connectionString)) return null;
        string[] keys = new string[] { "PWD=", "PASSWORD=" };
        string? value = null;
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return ReplaceValue(connectionString, key, password);
        }
        return connectionString;
    }
    /// <summary>
    /// ReplaceValue searches for the key followed directly by the trimmed old value, so a value
    /// that was quoted, braced or preceded by spaces is not found, and the string comes back
    /// unchanged. For "Server=a;Database=old;Uid=u" with key "Database=", the match is at 9, and
    /// "old" at 18 is replaced by the new value.
    /// </summary>
    private static string? ReplaceValue(string connectionString, string key, string value)
    {
        string? oldValue = GetValue(connectionString, key);
        int index = connectionString.IndexOf(key + oldValue, StringComparison.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(oldValue)) return connectionString;
        if (index < 0) return connectionString;
        // When the key and value run to the end of the string, the new value is appended to the
        // prefix instead of using Remove/Insert.
        if (index + key.Length + oldValue.Length == connectionString.Length) return connectionString.Substring(0, index + key.Length) + value;
        return connectionString.Remove(index + key.Length, oldValue.Length).Insert(index + key.Length, value);
    }
    public static bool UsesIntegratedSecurity(string connectionString)
    {
        string? value = null;
        // An empty or null string counts as integrated security, unlike the other flag readers,
        // which return false for it.
        if (string.IsNullOrEmpty(connectionString)) return true;
        string[] keys = new string[] { "Integrated Security=", "Trusted_Connection=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            // Integrated Security= wins over Trusted_Connection= whenever it has a value, and that
            // value alone decides the result.
            if (!string.IsNullOrEmpty(value)) return IsTruthyValue(value);
        }
        return false;
    }
    public static bool UsesEncryption(string connectionString)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return false;
        string[] keys = new string[] { "Encrypt=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return IsTruthyValue(value);
        }
        return false;
    }
    public static bool TrustsServerCertificate(string connectionString)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return false;
        string[] keys = new string[] { "TrustServerCertificate=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return IsTruthyValue(value);
        }
        return false;
    }
    internal static bool IsTruthyValue(string? value)
    {
        string? upper = null;
        if (!string.IsNullOrEmpty(value))
        {
            upper = value.ToUpperInvariant();
            // The comparison ignores case; "SSPI" counts as true here alongside TRUE and YES,
            // while "1" and "on" count as false.
            if (upper == "TRUE" || upper == "YES" || upper == "SSPI")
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
    internal static string? GetCodePage(string connectionString)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return null;
        // The leading ';' in the key means CodePage is found only when it is not the first setting
        // in the string.
        string[] keys = new string[] { ";CodePage=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            value = GetValue(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
    public static string? GetPort(string connectionString)
    {
        string? value = null;
        if (string.IsNullOrEmpty(connectionString)) return null;
        string[] keys = new string[] { "Port=" };
        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            // GetValueUntilParen lets this read a port from an address descriptor as well as a
            // plain "Port=1433;" setting.
            value = GetValueUntilParen(connectionString, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }
        return null;
    }
    /// <summary>
    /// Puts the port after the address with the separator, such as ":", between them; a port
    /// already in the address is dropped, and any path after '/' or '\' is kept. "host:1433/db"
    /// with "1500" and ":" gives "host:1500/db".
    /// </summary>
    internal static string ComposeFilePath(string address, string port, string separator)
    {
        string? path = null;
        // With no address, only the separator and port come back: "" with "1500" and ":" gives
        // ":1500".
        if (string.IsNullOrEmpty(address)) return separator + port;
        // '/' is checked before '\\', and each must come after position 0; a slash at the very
        // start is not treated as a path.
        if (address.IndexOf('/') > 0)
        {
            path = address.Substring(address.IndexOf('/'));
            address = address.Substring(0, address.IndexOf('/'));
        }
        else if (address.IndexOf('\\') > 0)
        {
            path = address.Substring(address.IndexOf('\\'));
            address = address.Substring(0, address.IndexOf('\\'));
        }
        else
        {
            path = string.Empty;
        }
        // An existing port is dropped only when the separator comes after position 0, so "h:1433"
        // becomes "h" before the new port is added.
        if (address.IndexOf(separator, StringComparison.Ordinal) > 0)
            address = address.Substring(0, address.IndexOf(separator, StringComparison.Ordinal));
        return address + separator + port + path;
    }
    /// <summary>
    /// Only the first %name% pair is expanded: "%TEMP%\\x;%B%" has TEMP replaced and "%B%" left as
    /// it is.
    /// </summary>
    internal static string? ExpandEnvironmentVariables(string text)
    {
        int start;
        int end;
        string? name;
        string? value;
        if (string.IsNullOrWhiteSpace(text))
            return text;
        start = text.IndexOf('%');
        if (start < 0)
            return text;
        // A single '%' with no closing partner leaves the text unchanged.
        end = text.IndexOf('%', start + 1);
        if (end < 0)
            return text;
        name = text.Substring(start + 1, end - start - 1);
        value = System.Environment.GetEnvironmentVariable(name);
        // An unset or empty variable leaves the whole text unchanged, including the %name% marker.
        if (string.IsNullOrEmpty(value))
            return text;
        return text.Remove(start, end - start + 1).Insert(start, value);
    }

    #endregion init

}
