/*
 * Handles database connection strings keyed by a provider name: it judges whether a provider's
 * string carries a password, splices a user id and password into a string, and splits a
 * "provider;connection" string into its two parts. ApplyCredentials first overwrites existing
 * password and user values through ReplaceConnectionValue, and only when no password key matches
 * does it swap an integrated-security key for explicit credentials. All searches are ordinal and
 * case-insensitive, and the static methods share no state.
 */
using System;
using System.Globalization;

internal sealed class ConnectionStringHelper
{
    private ConnectionStringHelper()
    {
    }

    /// <summary>
    /// An empty provider and any SQLite provider give false, SQL Server CE depends on a "Password="
    /// entry, and any other non-ODBC provider is assumed to have a password; ODBC gives false only
    /// for a SQLite driver string lacking "Password=".
    /// </summary>
    internal static bool ProviderHasPassword(string provider, string connectionString)
    {
        if (string.IsNullOrEmpty(provider))
            return false;

        if (provider.StartsWith("System.Data.SQLite", StringComparison.OrdinalIgnoreCase))
            return false;
        if (provider.StartsWith("System.Data.SqlServerCe", StringComparison.OrdinalIgnoreCase))
            return connectionString.IndexOf("Password=", StringComparison.OrdinalIgnoreCase) >= 0;
        if (!provider.StartsWith("System.Data.Odbc", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.IsNullOrEmpty(connectionString))
            return true;

        if (connectionString.IndexOf("Driver=SQLite", StringComparison.OrdinalIgnoreCase) < 0)
            return true;

        return connectionString.IndexOf("Password=", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static string ApplyCredentials(string provider, string connectionString, string userId, string password)
    {
        string[] connectionStringPasswordKeys = new[]
        {
            ";Password=", ";PWD=", ";SSCE:Database Password="
        };
        // Each key starts with a semicolon, so an entry at the very start of the string is not
        // matched; user keys are rewritten only after a password key was found.
        if (ReplaceConnectionValue(ref connectionString, connectionStringPasswordKeys, password))
        {
            string[] connectionStringUserIdKeys = new[]
            {
                ";UserID=", ";User=", ";User Id=", ";UID=", ";UIC="
            };
            ReplaceConnectionValue(ref connectionString, connectionStringUserIdKeys, userId);
            return connectionString;
        }

        string[] integratedSecurityKeys = new[]
        {
            ";Integrated Security=SSPI", ";Integrated Security=true", ";Trusted_Connection=Yes"
        };
        // Keys are tried in order, and the first one present is replaced before returning.
        for (int pos = 0; pos < integratedSecurityKeys.Length; pos++)
        {
            string key = integratedSecurityKeys[pos];
            int i = connectionString.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
                continue;

            string userIdPasswordFormat = null;
            if (key == ";Integrated Security=SSPI")
            {
                // Example: "Data Source=x;Integrated Security=SSPI" with user "u", password "p"
                // and a provider naming neither DB2 nor NuoDB becomes "Data
                // Source=x;Password=p;User ID=u".
                if (provider.IndexOf("DB2", StringComparison.OrdinalIgnoreCase) >= 0)
                    userIdPasswordFormat = ";UserID={0};Password={1}";
                else if (provider.IndexOf("NuoDB", StringComparison.OrdinalIgnoreCase) >= 0)
                    userIdPasswordFormat = ";User={0};Password={1}";
                else
                    userIdPasswordFormat = ";Password={1};User ID={0}";
            }
            else if (key == ";Integrated Security=true")
            {
                userIdPasswordFormat = ";User ID={0};Password={1}";
            }
            else if (key == ";Trusted_Connection=Yes")
            {
                // Here NuoDB is looked for in the connection string, not in the provider.
                if (connectionString.IndexOf("NuoDB", StringComparison.OrdinalIgnoreCase) >= 0)
                    userIdPasswordFormat = ";PWD={1};UIC={0}";
                else
                    userIdPasswordFormat = ";PWD={1};UID={0}";
            }

            if (string.IsNullOrEmpty(userIdPasswordFormat))
                return connectionString;

            string credentials = string.Format(CultureInfo.InvariantCulture, userIdPasswordFormat, userId, password);
            // Removing the key and inserting at the same index keeps whatever followed it, so
            // ";Trusted_Connection=Yes;Pooling=false" becomes the credentials followed by
            // ";Pooling=false".
            connectionString = connectionString.Remove(i, key.Length);
            if (i == connectionString.Length)
                connectionString += credentials;
            else
                connectionString = connectionString.Insert(i, credentials);
            return connectionString;
        }
        return connectionString;
    }

    /// <summary>
    /// Rewrites the value after the first key found, in key order, up to the next semicolon or the
    /// end; returns false for an empty string or when no key occurs.
    /// </summary>
    internal static bool ReplaceConnectionValue(ref string connectionString, string[] keys, string value)
    {
        if (string.IsNullOrEmpty(connectionString))
            return false;

        int pos = 0;
        while (pos < keys.Length)
        {
            string key = keys[pos];
            int i = connectionString.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                i += key.Length;
                // The key ends the string, so the value is simply appended.
                if (i == connectionString.Length)
                {
                    connectionString = connectionString + value;
                    return true;
                }
                // Example: "A=1;PWD=old;B=2" with key ";PWD=" gives i just past "=", k at the
                // semicolon before "B", and the result "A=1;PWD=new;B=2".
                int k = connectionString.IndexOf(';', i);
                if (k > 0)
                    connectionString = connectionString.Remove(i, k - i).Insert(i, value);
                else
                    connectionString = connectionString.Remove(i) + value;
                return true;
            }
            pos++;
        }
        return false;
    }

    /// <summary>
    /// OLE DB and ODBC strings keep their full text as the connection; otherwise the text before
    /// the first semicolon is the provider.
    /// </summary>
    internal static void ParseProvider(string connectionString, ref string provider, ref string connection)
    {
        if (string.IsNullOrEmpty(connectionString))
            return;

        if (connectionString.StartsWith("Provider=", StringComparison.OrdinalIgnoreCase))
        {
            provider = "System.Data.OleDb";
            connection = connectionString;
        }
        else if (connectionString.StartsWith("Driver=", StringComparison.OrdinalIgnoreCase))
        {
            provider = "System.Data.Odbc";
            connection = connectionString;
        }
        else
        {
            int k = connectionString.IndexOf(';');
            // With no semicolon, or one only at the end, both outputs are left as passed in.
            if (k < 0 || k == connectionString.Length - 1)
                return;

            provider = connectionString.Substring(0, k);
            connection = connectionString.Substring(k + 1);

            // Example: "odbc;Driver=x" gives provider "System.Data.Odbc" and connection
            // "Driver=x".
            string providerName = provider.ToUpperInvariant();
            if (providerName == "OLEDB")
                provider = "System.Data.OleDb";
            else if (providerName == "ODBC")
                provider = "System.Data.Odbc";
        }
    }
}
