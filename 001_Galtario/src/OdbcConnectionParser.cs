/*
 * Resolves connection details for an ODBC data source name: server, database, user, password,
 * authentication, the trusted flag and driver. Entries are read from the DSN's registry key, the
 * current user's before the local machine's, and several lookups fall back to the section of the
 * same name in db2cli.ini in the user profile folder. A bare name or one prefixed with "DSN=" is
 * accepted, since each lookup strips that prefix. GetConnectionValue tries every candidate key in
 * the registry before any key in the ini file, so a registry hit on a later key wins over an ini
 * hit on the first. Ini values are read through the kernel32 GetPrivateProfileString call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

internal sealed class OdbcConnectionParser
{
    /// <summary>
    /// Capacity, in characters, of the buffer given to GetPrivateProfileString; the same number is
    /// passed as its size argument.
    /// </summary>
    private const int BufferSize = 32768;

    private OdbcConnectionParser()
    {
    }

    internal static string GetServer(string dataSource)
    {
        var keys = new[] { "Server", "DBAlias", "DBQ", "ServerName", "Hostname" };
        var value = GetConnectionValue(dataSource, keys);
        if (!string.IsNullOrEmpty(value)) return value;

        // Dbname may hold "name@host": "sales@dbhost" yields "dbhost", while a value with no '@',
        // or one starting with '@', yields null.
        value = GetConnectionValue(dataSource, new[] { "Dbname" });

        if (value != null && value.IndexOf('@') > 0) return value.Substring(value.IndexOf('@') + 1);

        return null;
    }

    internal static string GetDatabase(string dataSource)
    {
        var keys = new[] { "Database", "DBAlias", "Initial Catalog" };
        var value = GetConnectionValue(dataSource, keys);
        if (!string.IsNullOrEmpty(value)) return value;

        value = GetConnectionValue(dataSource, new[] { "Dbname" });

        if (value == null) return null;

        // The same "sales@dbhost" yields "sales" here; a Dbname with no '@' is returned whole.
        if (value.IndexOf('@') > 0) value = value.Substring(0, value.IndexOf('@'));

        return value;
    }

    internal static bool IsTrustedConnection(string dataSource)
    {
        var keys = new[] { "Trusted_Connection", "Integrated Security" };
        for (var index = 0; index < keys.Length; ++index)
        {
            var key = keys[index];
            var value = ReadDsnRegistryValue(dataSource, key);
            // Only the first key with a non-empty value decides. Trusted_Connection set to "No"
            // returns false without Integrated Security being read. T, YES and True match in any
            // case. Only the registry is consulted.
            if (string.IsNullOrEmpty(value)) continue;

            if (string.Equals(value, "T", StringComparison.OrdinalIgnoreCase)) return true;

            if (string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase)) return true;

            if (string.Equals(value, "True", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        return false;
    }

    internal static string GetAuthentication(string dataSource) => GetConnectionValue(dataSource, new[] { "Authentication" });

    internal static string GetUserId(string dataSource)
    {
        var keys = new[] { "UID", "User ID", "UserID", "UserName", "LastUser", "User" };
        return GetConnectionValue(dataSource, keys);
    }

    internal static string GetPassword(string dataSource)
    {
        var keys = new[] { "PWD", "Password" };
        var value = string.Empty;
        for (var index = 0; index < keys.Length; ++index)
        {
            var key = keys[index];
            value = ReadDsnRegistryValue(dataSource, key);
            if (string.IsNullOrEmpty(value)) continue;
            break;
        }

        // The ini fallback reads PWD only, after registry PWD and then Password both come back
        // empty.
        if (string.IsNullOrEmpty(value)) value = ReadDsnValueFromIni(dataSource, "PWD");

        return value;
    }

    internal static string GetConnectionValue(string dataSource, string[] keys)
    {
        var value = string.Empty;
        if (dataSource.StartsWith("DSN=", StringComparison.OrdinalIgnoreCase)) dataSource = dataSource.Substring(4);

        var registryKeys = keys;
        for (var index = 0; index < registryKeys.Length; ++index)
        {
            var key = registryKeys[index];
            value = ReadDsnRegistryValue(dataSource, key);
            if (!string.IsNullOrEmpty(value)) return value;
        }

        // The ini section searched is the DSN name itself, after the prefix has been removed.
        var iniPath = GetDb2CliIniPath();
        if (!string.IsNullOrEmpty(iniPath))
        {
            var iniKeys = keys;
            for (var index = 0; index < iniKeys.Length; ++index)
            {
                var key = iniKeys[index];
                // An ini miss comes back as an empty string, which the loop treats like a registry
                // miss.
                value = GetPrivateProfileValue(iniPath, dataSource, key, null);
                if (!string.IsNullOrEmpty(value)) return value;
            }
        }

        return null;
    }

    internal static string ReadDsnRegistryValue(string dataSource, string key)
    {
        string value = null;
        if (dataSource.StartsWith("DSN=", StringComparison.OrdinalIgnoreCase)) dataSource = dataSource.Substring(4);

        // A value under the current user shadows one with the same key under the local machine.
        value = (string)Registry.GetValue(
            "HKEY_CURRENT_USER\\Software\\ODBC\\ODBC.INI\\" + dataSource, key, null);
        if (!string.IsNullOrEmpty(value)) return value;

        value = (string)Registry.GetValue(
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\ODBC\\ODBC.INI\\" + dataSource, key, null);

        return value;
    }

    internal static string ReadDsnValueFromIni(string dataSource, string key)
    {
        if (dataSource.StartsWith("DSN=", StringComparison.OrdinalIgnoreCase)) dataSource = dataSource.Substring(4);

        var iniPath = GetDb2CliIniPath();
        if (string.IsNullOrEmpty(iniPath)) return null;

        return GetPrivateProfileValue(iniPath, dataSource, key, null);
    }

    internal static string GetDb2CliIniPath()
    {
        var path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\db2cli.ini";
        if (File.Exists(path)) return path;

        return null;
    }

    internal static string GetDataSourceDriver(string dataSource)
    {
        string driver = null;
        if (string.IsNullOrEmpty(dataSource)) return null;

        if (dataSource.StartsWith("DSN=", StringComparison.OrdinalIgnoreCase)) dataSource = dataSource.Substring(4);

        // The "ODBC Data Sources" key maps each DSN name to its driver description. Only the
        // registry is read, current user first.
        driver = (string)Registry.GetValue(
            "HKEY_CURRENT_USER\\Software\\ODBC\\ODBC.INI\\ODBC Data Sources", dataSource, null);
        if (!string.IsNullOrEmpty(driver)) return driver;

        driver = (string)Registry.GetValue(
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\ODBC\\ODBC.INI\\ODBC Data Sources", dataSource, null);

        return driver;
    }

    internal static string GetDriverName(string dataSource)
    {
        string driver = null;
        // Accepts a "DSN=" or "Driver=" prefix, or none. The remainder is used as an ODBCINST.INI
        // subkey name, first in the native registry view and then under Wow6432Node, and its
        // Driver value is returned.
        if (dataSource.StartsWith("DSN=", StringComparison.OrdinalIgnoreCase))
        {
            dataSource = dataSource.Substring(4);
        }
        else if (dataSource.StartsWith("Driver=", StringComparison.OrdinalIgnoreCase))
        {
            dataSource = dataSource.Substring(7);
        }

        driver = (string)Registry.GetValue(
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\ODBC\\ODBCINST.INI\\" + dataSource, "Driver", null);

        if (!string.IsNullOrEmpty(driver)) return driver;

        driver = (string)Registry.GetValue(
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\ODBC\\ODBCINST.INI\\" + dataSource, "Driver", null);

        return driver;
    }

    private static string GetPrivateProfileValue(string fileName, string section, string key, string defaultValue)
    {
        var buffer = new StringBuilder(BufferSize);
        // A zero return means nothing was copied, which is reported as an empty string rather than
        // the default.
        if (NativeMethods.GetPrivateProfileString(section, key, defaultValue, buffer, BufferSize, fileName) == 0) return string.Empty;

        return buffer.ToString();
    }

    /// <summary>
    /// Holds the Unicode P/Invoke declaration for GetPrivateProfileString.
    /// </summary>
    private sealed class NativeMethods
    {
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        internal static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnedString, int size, string fileName);

        private NativeMethods()
        {
        }
    }
}
