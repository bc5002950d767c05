/*
 * Supplies provider-specific SQL text from embedded .resources files, with one cached instance per
 * provider name. The constructor picks the first manifest resource whose name contains
 * ".provider." and wraps it in a ResourceManager. For Oracle, a hidden schema list, taken from the
 * static OracleHiddenSchemas setting or a built-in default, replaces the 'hiddenschemas'
 * placeholder in each query. That list is computed once, when the Oracle instance is constructed,
 * so OracleHiddenSchemas must be set before the first ForProvider("Oracle") call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;

class ProviderQueries {
    /// <summary>
    /// Case-insensitive keys make "oracle" and "Oracle" share one instance.
    /// </summary>
    static readonly Dictionary<string, ProviderQueries> Instances =
        new Dictionary<string, ProviderQueries>(StringComparer.OrdinalIgnoreCase);

    static readonly object SyncRoot = new object();
    readonly ResourceManager DatabaseResxFile;
    readonly string HiddenSchemaList;
    static readonly string DefaultOracleHiddenSchemas =
        "'ANONYMOUS','APPQOSSYS','AUDSYS','CTXSYS','DBSFWUSER','DBSNMP','DIP','DVF','DVSYS','GGSYS','GSMADMIN_INTERNAL','GSMCATUSER','GSMUSER','LBACSYS','MDDATA','MDSYS','OJVMSYS','OLAPSYS','ORACLE_OCM','ORDDATA','ORDPLUGINS','ORDSYS','OUTLN','REMOTE_SCHEDULER_AGENT','SI_INFORMTN_SCHEMA','SYS','SYS$UMF','SYSBACKUP','SYSDG','SYSKM','SYSRAC','SYSTEM','WMSYS','XDB','XS$NULL','APEX_030200','EXFSYS','FLOWS_FILES','IX','OWBSYS','SYSMAN'";
    static string ConfiguredOracleHiddenSchemas;

    internal static ProviderQueries ForProvider(string providerName) {
        ProviderQueries queries;
        // The lock makes lookup and insert atomic, so concurrent first calls create only one
        // instance.
        lock (SyncRoot) {
            if (!Instances.TryGetValue(providerName, out queries)) {
                queries = new ProviderQueries(providerName);
                Instances[providerName] = queries;
            }
        }
        return queries;
    }

    ProviderQueries(string providerName) {
        string marker = "." + providerName + ".";
        foreach (var resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
            // Requiring a position above zero means the marker must follow a namespace prefix; the
            // first match wins.
            if (resourceName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) > 0) {
                // ResourceManager expects the base name, so the ".resources" suffix is cut off.
                DatabaseResxFile = new ResourceManager(resourceName.Substring(0, resourceName.Length - ".resources".Length),
                    Assembly.GetExecutingAssembly());
                break;
            }
        }
        // Other providers leave HiddenSchemaList null, so their query text is returned unchanged.
        if (string.Equals(providerName, "Oracle", comparisonType: StringComparison.OrdinalIgnoreCase))
            HiddenSchemaList = TokenizeOracleHiddenSchema(OracleHiddenSchemas, DefaultOracleHiddenSchemas);
    }

    string GetQueryText(string name) {
        string text;

        // When no resource matched the provider, every query property returns null.
        if (DatabaseResxFile == null) {
            return null;
        }

        // A null culture means the current UI culture; a missing entry yields null, which the ?.
        // below keeps.
        text = DatabaseResxFile.GetString(name, null);

        // The quotes are part of the placeholder, so IN ('hiddenschemas') becomes IN
        // ('SYS','SYSTEM',...).
        return string.IsNullOrEmpty(HiddenSchemaList)
            ? text
            : text?.Replace("'hiddenschemas'", HiddenSchemaList);
    }

    string TokenizeOracleHiddenSchema(string hiddenSchemas, string defaultHiddenSchemas) {
        if (string.IsNullOrEmpty(hiddenSchemas)) {
            // The default is only stripped of spaces and line breaks.
            return defaultHiddenSchemas.Replace(" ", "").Replace(Environment.NewLine, "");
        }
        var sb = new StringBuilder();
        // Quotes, commas, spaces and line breaks all separate names, so "sys, system\r\n'xdb'"
        // becomes 'sys','system','xdb' with case kept.
        var names = hiddenSchemas.Split(new[] {'\r', '\n', ' ', ',', '\''},
            StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < names.Length; i++) {
            var name = names[i];
            sb.AppendFormat(CultureInfo.InvariantCulture, "'{0}',", name);
        }
        // Input made only of separators yields no names and falls back to the default.
        if (sb.Length == 0) {
            return defaultHiddenSchemas.Replace(" ", "").Replace(Environment.NewLine, "");
        }
        // Drops the trailing comma left by the last name.
        sb.Remove(sb.Length - 1, 1);
        return sb.ToString();
    }

    internal static string OracleHiddenSchemas {
        get => ConfiguredOracleHiddenSchemas;
        set => ConfiguredOracleHiddenSchemas = value;
    }

    /// <summary>
    /// Each property reads the resource entry of the same name on every access.
    /// </summary>
    internal string GetObjects => GetQueryText("GetObjects");

    internal string GetObjects2005 => GetQueryText("GetObjects2005");
    internal string GetObjectsDW => GetQueryText("GetObjectsDW");

    internal string GetObjects8 => GetQueryText("GetObjects8");

    internal string GetColumns => GetQueryText("GetColumns");
    internal string GetColumns2005 => GetQueryText("GetColumns2005");

    internal string GetParameters => GetQueryText("GetParameters");

    internal string GetConstraints => GetQueryText("GetConstraints");
    internal string GetConstraints2005 => GetQueryText("GetConstraints2005");

    internal string GetFramework => GetQueryText("GetFramework");

    internal string GetSchemas => GetQueryText("GetSchemas");
}
