/*
 * Works out which database server type a provider name and connection string point to, starting
 * from ResolveServerType. With no provider name, the keys in the connection string pick the OLE DB
 * or ODBC family. OLE DB and ODBC are then narrowed by matching the Provider or Driver value, and
 * any other provider name is matched directly. A DSN is turned into its driver name, and that name
 * goes back through driver matching. Unrecognised names give Unknown, while no usable input gives
 * NotInitialized.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Galtario.Data.DatabaseConnect;

internal static class ConnectionStringResolver
{
    [DebuggerStepThrough]
    private static string GetConnectionStringValue(string connectionString, string key)
    {
        // The key is matched anywhere, not only at an entry start, so "Provider=" also matches
        // inside "Data Provider=" and the first hit wins. A null string holds no key.
        int index = connectionString?.IndexOf(key, StringComparison.OrdinalIgnoreCase) ?? -1;
        if (index < 0)
            return string.Empty;

        // The value runs from just after the key to the end of the string, so the entries that
        // follow stay attached until the quote, brace or semicolon handling below cuts them off.
        string value = connectionString.Substring(index + key.Length).Trim();
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // A quoted value ends at the next double quote, so a semicolon inside it is kept:
        // Provider="SQLOLEDB; x"; yields SQLOLEDB; x. An opening quote with no closing quote gives
        // an empty string.
        if (value[0] == '"')
        {
            if (value.Length == 1 || value.IndexOf('"', 1) < 0)
                return string.Empty;
            value = value.Substring(1, value.IndexOf('"', 1) - 1).Trim();
        }
        else if (value[0] == '{')
        {
            // Braced values are handled the same way and end at the first closing brace, so nested
            // braces are not tracked.
            if (value.Length == 1 || value.IndexOf('}', 1) < 0)
                return string.Empty;
            value = value.Substring(1, value.IndexOf('}', 1) - 1).Trim();
        }
        else if (value.IndexOf(';') >= 0)
        {
            // An unquoted value stops at the first semicolon. With no semicolon it is the rest of
            // the string, as for the last entry.
            value = value.Substring(0, value.IndexOf(';')).Trim();
        }

        // A stray trailing quote on an unquoted last value, as in Provider=SQLOLEDB", is dropped.
        if (value.EndsWith("\"", StringComparison.Ordinal))
            value = value.Substring(0, value.Length - 1).Trim();

        return value;
    }

    /// <summary>
    /// Provider values are matched by prefix and without regard to case, so any suffix after a
    /// listed name still maps. A missing Provider entry gives Unknown.
    /// </summary>
    private static void ResolveOleDbServerType(string connectionString, out DbServerType serverType)
    {
        string provider = GetConnectionStringValue(connectionString, "Provider=");

        if (string.IsNullOrEmpty(provider))
            serverType = DbServerType.Unknown;
        else if (provider.StartsWith("SQLOLEDB", StringComparison.OrdinalIgnoreCase)
            || provider.StartsWith("SQLNCLI", StringComparison.OrdinalIgnoreCase)
            || provider.StartsWith("MSOLEDBSQL", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.SqlServer;
        else if (provider.StartsWith("MICROSOFT.SQLSERVER.CE.OLEDB", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.SqlServerCE;
        else if (provider.StartsWith("MSDAORA", StringComparison.OrdinalIgnoreCase)
            || provider.StartsWith("ORAOLEDB", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.Oracle;
        else if (provider.StartsWith("IBMDADB2", StringComparison.OrdinalIgnoreCase)
            || provider.StartsWith("DB2OLEDB", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.DB2;
        else if (provider.StartsWith("SQLITEDB", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.SQLite;
        else
            serverType = DbServerType.Unknown;
    }

    /// <summary>
    /// SQL Server may appear at the start or the end of the driver name. With no Driver entry, the
    /// server type is taken from the DSN instead.
    /// </summary>
    private static void ResolveOdbcDriverServerType(string connectionString, out DbServerType serverType)
    {
        string driver = GetConnectionStringValue(connectionString, "Driver=");

        if (string.IsNullOrEmpty(driver))
        {
            ResolveDsnServerType(connectionString, out serverType);
            return;
        }

        if (driver.StartsWith("SQL SERVER", StringComparison.OrdinalIgnoreCase)
            || driver.EndsWith("SQL SERVER", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.SqlServer;
        else if (driver.StartsWith("IBM DB2 ODBC DRIVER", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.DB2;
        else if (driver.StartsWith("MySQL ODBC", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.MySql;
        else if (driver.StartsWith("SQLite3 ODBC", StringComparison.OrdinalIgnoreCase)
            || driver.StartsWith("SQLite ODBC", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.SQLite;
        else if (driver.StartsWith("MICROSOFT ODBC FOR ORACLE", StringComparison.OrdinalIgnoreCase))
            serverType = DbServerType.Oracle;
        else
        {
            // For a driver name not in the list, the driver file is looked up, and a file name
            // containing SQORA32.DLL in upper case counts as Oracle.
            string driverFile = OdbcConnectionParser.GetDriverName(driver);
            if (!string.IsNullOrEmpty(driverFile)
                && driverFile.ToUpper(CultureInfo.InvariantCulture).Contains("SQORA32.DLL"))
                serverType = DbServerType.Oracle;
            else
                serverType = DbServerType.Unknown;
        }
    }

    /// <summary>
    /// Rebuilds a one-entry "Driver=" string from the DSN's driver and runs driver matching on it.
    /// A DSN whose driver is not found gives Unknown.
    /// </summary>
    private static void ResolveDsnServerType(string connectionString, out DbServerType serverType)
    {
        string dsn = GetConnectionStringValue(connectionString, "DSN=");
        string driver = OdbcConnectionParser.GetDataSourceDriver(dsn);
        if (string.IsNullOrEmpty(driver))
        {
            serverType = DbServerType.Unknown;
            return;
        }
        ResolveOdbcDriverServerType("Driver=" + driver, out serverType);
    }

    /// <summary>
    /// Each name is found as a substring without regard to case, and the first match in this order
    /// wins.
    /// </summary>
    private static void ResolveProviderServerType(string providerName, out DbServerType serverType)
    {
        if (providerName.IndexOf("System.Data.SqlClient", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.SqlServer;
        else if (providerName.IndexOf("System.Data.SqlServerCe", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.SqlServerCE;
        else if (providerName.IndexOf("System.Data.SQLite", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.SQLite;
        else if (providerName.IndexOf("MySql.Data.MySqlClient", StringComparison.OrdinalIgnoreCase) >= 0
            || providerName.IndexOf("MySqlConnector", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.MySql;
        else if (providerName.IndexOf("Oracle.ManagedDataAccess.Client", StringComparison.OrdinalIgnoreCase) >= 0
            || providerName.IndexOf("Oracle.DataAccess.Client", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.Oracle;
        else if (providerName.IndexOf("IBM.Data.DB2.Core", StringComparison.OrdinalIgnoreCase) >= 0
            || providerName.IndexOf("IBM.Data.DB2", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.DB2;
        else if (providerName.IndexOf("NuoDb.Data.Client", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.NuoDB;
        else if (providerName.IndexOf("Npgsql", StringComparison.OrdinalIgnoreCase) >= 0)
            serverType = DbServerType.PostgreSQL;
        else
            serverType = DbServerType.Unknown;
    }

    internal static DbServerType ResolveServerType(string providerName, string connectionString)
    {
        DbServerType serverType;

        // With Provider= checked first, the string's keys choose OLE DB or else ODBC. An empty
        // string or no such key gives NotInitialized.
        if (string.IsNullOrEmpty(providerName))
        {
            if (string.IsNullOrEmpty(connectionString))
                return DbServerType.NotInitialized;

            if (connectionString.IndexOf("Provider=", StringComparison.OrdinalIgnoreCase) >= 0)
                providerName = "System.Data.OleDb";
            else if (connectionString.IndexOf("Driver=", StringComparison.OrdinalIgnoreCase) >= 0)
                providerName = "System.Data.Odbc";
            else if (connectionString.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) >= 0)
                providerName = "System.Data.Odbc";
            else
                return DbServerType.NotInitialized;
        }

        // For example, an empty provider with Driver={SQL Server};Server=x becomes
        // System.Data.Odbc, and the braced driver value SQL Server then resolves to SqlServer.
        if (providerName.IndexOf("System.Data.OleDb", StringComparison.OrdinalIgnoreCase) >= 0)
            ResolveOleDbServerType(connectionString, out serverType);
        else if (providerName.IndexOf("System.Data.Odbc", StringComparison.OrdinalIgnoreCase) >= 0)
            ResolveOdbcDriverServerType(connectionString, out serverType);
        else
            ResolveProviderServerType(providerName, out serverType);

        return serverType;
    }
}
