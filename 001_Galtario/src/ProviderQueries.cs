using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;

/// <summary>
/// Metadata query texts for one provider, read from an embedded resource file whose name contains
/// ".provider.".
/// </summary>
class ProviderQueries {
    static readonly Dictionary<string, ProviderQueries> DatabaseVsSqlStrings =
        new Dictionary<string, ProviderQueries>(StringComparer.OrdinalIgnoreCase);

    static readonly object SyncRoot = new object();
    readonly ResourceManager DatabaseResxFile;
    readonly string OracleHiddenSchemas2;
    static readonly string DefaultOracleHiddenSchemas =
        "'ANONYMOUS','APPQOSSYS','AUDSYS','CTXSYS','DBSFWUSER','DBSNMP','DIP','DVF','DVSYS','GGSYS','GSMADMIN_INTERNAL','GSMCATUSER','GSMUSER','LBACSYS','MDDATA','MDSYS','OJVMSYS','OLAPSYS','ORACLE_OCM','ORDDATA','ORDPLUGINS','ORDSYS','OUTLN','REMOTE_SCHEDULER_AGENT','SI_INFORMTN_SCHEMA','SYS','SYS$UMF','SYSBACKUP','SYSDG','SYSKM','SYSRAC','SYSTEM','WMSYS','XDB','XS$NULL','APEX_030200','EXFSYS','FLOWS_FILES','IX','OWBSYS','SYSMAN'";
    static string ohs1;

    /// <summary>
    /// One cached instance per provider name, ignoring case; the lock keeps concurrent first calls
    /// from building two.
    /// </summary>
    internal static ProviderQueries ForProvider(string K) {
        ProviderQueries V;
        lock (SyncRoot) {
            if (!DatabaseVsSqlStrings.TryGetValue(K, out V)) {
                V = new ProviderQueries(K);
                DatabaseVsSqlStrings[K] = V;
            }
        }
        return V;
    }

    ProviderQueries(string K) {
        string X = "." + K + ".";
        foreach (var Z in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
            // Takes the first matching resource and strips ".resources" so ResourceManager gets
            // the base name; with no match every query returns null.
            if (Z.IndexOf(X, StringComparison.OrdinalIgnoreCase) > 0) {
                DatabaseResxFile = new ResourceManager(Z.Substring(0, Z.Length - ".resources".Length),
                    Assembly.GetExecutingAssembly());
                break;
            }
        }
        // Hidden schemas are read once at construction, so setting OracleHiddenSchemas later has
        // no effect on cached instances.
        if (string.Equals(K, "Oracle", comparisonType: StringComparison.OrdinalIgnoreCase))
            OracleHiddenSchemas2 = TokenizeOracleHiddenSchema(OracleHiddenSchemas, DefaultOracleHiddenSchemas);
    }

    string GetQueryText(string K) {
        string Z;

        if (DatabaseResxFile == null) {
            return null;
        }

        Z = DatabaseResxFile.GetString(K, null);

        return string.IsNullOrEmpty(OracleHiddenSchemas2)
            ? Z
            : Z?.Replace("'hiddenschemas'", OracleHiddenSchemas2);
    }

    /// <summary>
    /// Splits on newlines, spaces, commas and quotes, then re-quotes each name: "sys, xdb" gives
    /// 'sys','xdb'. Empty input or nothing left falls back to the defaults.
    /// </summary>
    string TokenizeOracleHiddenSchema(string oracleHiddenSchema1, string defaultHiddenSchemas) {
        if (string.IsNullOrEmpty(oracleHiddenSchema1)) {
            return defaultHiddenSchemas.Replace(" ", "").Replace(Environment.NewLine, "");
        }
        var Z = new StringBuilder();
        var Z1 = oracleHiddenSchema1.Split(new[] {'\r', '\n', ' ', ',', '\''},
            StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < Z1.Length; i++) {
            var N = Z1[i];
            Z.AppendFormat(CultureInfo.InvariantCulture, "'{0}',", N);
        }
        if (Z.Length == 0) {
            return defaultHiddenSchemas.Replace(" ", "").Replace(Environment.NewLine, "");
        }
        // Drops the trailing comma left by the loop.
        Z.Remove(Z.Length - 1, 1);
        return Z.ToString();
    }

    internal static string OracleHiddenSchemas {
        get => ohs1;
        set => ohs1 = value;
    }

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
