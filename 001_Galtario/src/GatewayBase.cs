/*
 * Gates gateway requests by a client-count license and serves shared request plumbing for derived
 * gateways. The constructor stores configuration and host environment in static fields, registers
 * ADO.NET provider factories and runs Initialize, which reads the registration file and sets the
 * static ClientsAllowed. Initialize re-arms a file watch so the limit is recomputed whenever that
 * file changes. Per-instance _Authorized, guarded by _syncRoot, counts admitted clients against
 * the static limit. The remaining helpers resolve a per-API connection from configuration plus
 * Basic credentials, cache edit pages and cultures, and write HTTP responses.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Threading.Tasks;

internal class GatewayBase
{
    private static IConfiguration configuration;
    private static IWebHostEnvironment env;
    private static bool disableMetadataCache;
    private static bool _isOdataDB;
    private static string registrationFile;
    /// <summary>
    /// Default client limit, kept until Initialize runs and used again whenever no recognised
    /// license status is found.
    /// </summary>
    private static int ClientsAllowed = 2;
    private static string regKey;
    /// <summary>
    /// Edit page text keyed by the first path segment, case-insensitive; GetEditPage refills an
    /// entry whenever its watched file changes.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> editPages = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Culture cache seeded with keys mapped to null, so GetCulture returns null for these names
    /// without calling GetCultureInfo.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Globalization.CultureInfo> customCultures = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Globalization.CultureInfo>
    {
        ["dbo"] = null,
        ["xls"] = null,
        ["doc"] = null,
        ["logs"] = null
    };

    internal readonly string LicenseLimitMessage = "License limit reached";
    readonly object _syncRoot = new object();
    /// <summary>
    /// Keys admitted so far, shared by IsWithinLicenseLimit and TryRegisterKey; its count is
    /// compared with the static ClientsAllowed.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, DateTime> _Authorized = new System.Collections.Generic.Dictionary<string, DateTime>();

    protected static IConfiguration Configuration
    {
        get => configuration;
        private set => configuration = value;
    }

    protected static IWebHostEnvironment HostEnvironment
    {
        get => env;
        private set => env = value;
    }

    protected static bool DisableMetadataCache
    {
        get => disableMetadataCache;
        set => disableMetadataCache = value;
    }

    /// <summary>
    /// Every construction overwrites the static configuration, environment, registration file name
    /// and limit, so the last instance built decides them for all instances. The flag picks between
    /// two registration file names and two license rule sets in Initialize.
    /// </summary>
    protected GatewayBase(bool flag, IConfiguration configuration, IWebHostEnvironment env)
    {
        registrationFile = (flag ? "odatadb" : "dbgate") + ".reg.txt";
        _isOdataDB = flag;
        Configuration = configuration;
        HostEnvironment = env;
        // Only the exact string "True" turns the cache off; "true" or "1" leave it on.
        if ("True".Equals(Configuration["DisableMetadataCache"]))
            DisableMetadataCache = true;
        // Registers the factories so provider names from configuration can be resolved through
        // DbProviderFactories.
        DbProviderFactories.RegisterFactory("System.Data.Odbc", System.Data.Odbc.OdbcFactory.Instance);
        DbProviderFactories.RegisterFactory("System.Data.SqlClient", System.Data.SqlClient.SqlClientFactory.Instance);
        DbProviderFactories.RegisterFactory("Oracle.ManagedDataAccess.Client", Oracle.ManagedDataAccess.Client.OracleClientFactory.Instance);
        Initialize();
    }

    private static readonly char[] Digits = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

    /// <summary>
    /// Loads the registration file from the content root and maps the returned status byte to a
    /// client limit. When the flag is set, one status takes the count parsed from the activation
    /// code and two others give fixed limits; otherwise one status gives the large limit. Any other
    /// status falls back to 2.
    /// </summary>
    private static void Initialize()
    {
        LicenseInfo license = new LicenseInfo();
        license.Load(Path.Combine(HostEnvironment.ContentRootPath, registrationFile));

        byte token = license.GetLicenseStatus(_isOdataDB ? 3 : 1);

        if (_isOdataDB)
        {
            if (token == 169)
                ClientsAllowed = LicenseValidator.ParseUserCount(license[LicenseInfo.Options.ActivationCode]);
            else if (token == 172)
                ClientsAllowed = 200;
            else if (token == 174)
                ClientsAllowed = 100000;
            else
                ClientsAllowed = 2;
        }
        else
        {
            ClientsAllowed = token == 176 ? 100000 : 2;
        }

        // A change token fires only once, so the callback calls Initialize again, which both
        // reloads the limit and registers a fresh watch.
        IChangeToken changeToken =
            HostEnvironment.ContentRootFileProvider.Watch(registrationFile);

        changeToken.RegisterChangeCallback(_ => Initialize(), null);
    }

    /// <summary>
    /// Returns true without touching _Authorized for an empty username or a connection string that
    /// passes IsKeyValid. Otherwise any name is allowed while fewer than ClientsAllowed keys are
    /// stored; once full, only names already stored pass. Nothing is added here.
    /// </summary>
    protected bool IsWithinLicenseLimit(string username, string connectionString)
    {
        if (string.IsNullOrEmpty(username) || IsKeyValid(connectionString)) return true;

        lock (_syncRoot)
        {
            if (_Authorized.Count < ClientsAllowed)
                return true;

            return _Authorized.ContainsKey(username);
        }
    }

    /// <summary>
    /// The only method that adds to _Authorized. An empty ip is allowed without being stored, a
    /// stored ip or a passing connection string returns true without adding, and a new ip is stored
    /// only while the count is below the limit. Check and insert share one lock so two concurrent
    /// callers cannot both take the last slot.
    /// </summary>
    protected bool TryRegisterKey(string ip, string connectionString)
    {
        if (string.IsNullOrEmpty(ip)) return true;

        lock (_syncRoot)
        {
            if (_Authorized.ContainsKey(ip) || IsKeyValid(connectionString))
                return true;

            if (_Authorized.Count >= ClientsAllowed)
                return false;

            _Authorized[ip] = DateTime.Now;
            return true;
        }
    }

    /// <summary>
    /// Passes only when the extracted Data Source equals regKey and the XOR of its bytes is 13.
    /// </summary>
    private static bool IsKeyValid(string connectionString)
    {
        string dataSource = GetDataSource(connectionString, "Data Source=");

        if (string.IsNullOrEmpty(dataSource)) return false;

        if (string.IsNullOrEmpty(regKey))
            regKey = FromBase64("");

        return dataSource == regKey && Checksum(dataSource) == 13;
    }

    private static string b64Encoding(string value)
    {
        var plainTextBytes = System.Text.Encoding.ASCII.GetBytes(value);
        return Convert.ToBase64String(plainTextBytes);
    }

    public static string FromBase64(string token)
    {
        var decodedBTarray = Convert.FromBase64String(token);
        return System.Text.Encoding.ASCII.GetString(decodedBTarray);
    }

    /// <summary>
    /// Returns the value after the first case-insensitive occurrence of key, unwrapping double
    /// quotes or braces and otherwise cutting at the first semicolon. Example: "Server=a;Data
    /// Source=\"db1\";x=y" gives "db1". An unclosed quote or brace gives an empty string, and so
    /// does a result ending in a double quote.
    /// </summary>
    private static string GetDataSource(string value, string key)
    {
        int ix = value.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (ix < 0) return string.Empty;

        value = value.Substring(ix + key.Length).Trim();

        if (string.IsNullOrEmpty(value)) return string.Empty;

        if (value[0] == '"')
        {
            if (value.Length == 1 || value.IndexOf('"', 1) < 0) return string.Empty;
            value = value.Substring(1, value.IndexOf('"', 1) - 1).Trim();
        }
        else if (value[0] == '{')
        {
            if (value.Length == 1 || value.IndexOf('}', 1) < 0) return string.Empty;
            value = value.Substring(1, value.IndexOf('}', 1) - 1).Trim();
        }
        else if (value.IndexOf(';') >= 0)
        {
            value = value.Substring(0, value.IndexOf(';')).Trim();
        }

        if (value.EndsWith("\"", StringComparison.Ordinal)) return string.Empty;

        return value;
    }

    /// <summary>
    /// XOR of the ASCII bytes of key, an empty key giving 0; "AB" gives 0x41 ^ 0x42 = 3. Non-ASCII
    /// characters become '?' before folding.
    /// </summary>
    private static byte Checksum(string key)
    {
        if (string.IsNullOrEmpty(key)) return 0;

        byte decrypted = 0;
        byte[] encrypted = System.Text.Encoding.ASCII.GetBytes(key);

        for (int i = 0; i <= encrypted.Length - 1; i++)
            decrypted ^= encrypted[i];

        return decrypted;
    }

    /// <summary>
    /// Reads the file named by EditPages:&lt;key&gt;, or index.htm when that setting is empty, from
    /// the web root. The text is stored in editPages even when the file is missing, so later
    /// requests get the not-found message from the cache. The watch callback reruns this method,
    /// which reloads the text and re-arms the one-shot token.
    /// </summary>
    private static string GetEditPage(string key)
    {
        string fileName, text;

        string fileKey = Configuration["EditPages:" + key];

        IChangeToken invalidationToken;

        if (string.IsNullOrEmpty(fileKey))
        {
            fileKey = "index.htm";
        }

        fileName = Path.Combine(HostEnvironment.WebRootPath, fileKey);

        if (!File.Exists(fileName))
        {
            text = "Edit page file not found";
        }
        else
        {
            text = File.ReadAllText(fileName);
        }

        editPages[key] = text;

        invalidationToken = HostEnvironment.WebRootFileProvider.Watch(fileKey);

        invalidationToken.RegisterChangeCallback(_ => GetEditPage(key), key);

        return text;
    }

    internal Task ServeEditPage(HttpContext httpContext)
    {
        // Drops the leading slash and keeps the first segment; "/orders/12" becomes "orders/12",
        // then "orders".
        string pathValue = httpContext.Request.Path.Value.Substring(1);

        int ix = pathValue.IndexOf('/', 1);

        string requestPage = (ix < 0) ? pathValue : pathValue.Substring(0, ix);

        string text;

        if (!editPages.TryGetValue(requestPage, out text))
            text = GetEditPage(requestPage);

        // Empty page text writes nothing and leaves the response body empty.
        return string.IsNullOrEmpty(text)
            ? Task.CompletedTask
            : httpContext.Response.WriteAsync(text);
    }

    /// <summary>
    /// The status is changed only when both the current and the new code are nonzero and the new
    /// code is not 200. Content-Type goes through the ContentType property; other headers overwrite
    /// existing values.
    /// </summary>
    protected static Task WriteResponse(HttpResponse response, int statusCode, System.Collections.Generic.IDictionary<string, string> headers, string message)
    {
        if (response.StatusCode != 0 && statusCode != 0 && statusCode != 200)
            response.StatusCode = statusCode;

        if (headers != null)
        {
            foreach (var respHeader in headers)
                if (string.Equals(respHeader.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    response.ContentType = respHeader.Value;
                else
                    response.Headers[respHeader.Key] = respHeader.Value;
        }

        return string.IsNullOrEmpty(message) ? Task.CompletedTask : response.WriteAsync(message);
    }

    protected static Task WriteErrorResponse(HttpResponse response, HttpStatusCode statusCode, string errorResponse)
    {
        if (statusCode != HttpStatusCode.OK)
            response.StatusCode = (int)statusCode;

        if (statusCode == HttpStatusCode.Unauthorized)
        {
            // The realm is set from errorResponse before the default body below is filled in, so
            // an empty message yields an empty realm.
            response.Headers["WWW-Authenticate"] = $"Basic realm=\"{errorResponse}\"";

            if (string.IsNullOrEmpty(errorResponse))
                errorResponse =
                    "<StatusDescription>Unauthorized</StatusDescription>";
        }

        if (string.IsNullOrEmpty(errorResponse))
        {
            if (string.IsNullOrEmpty(response.ContentType))
                response.ContentType = "text/plain";

            return Task.CompletedTask;
        }

        // An existing content type is kept; otherwise a body that starts with '{' and ends with
        // '}' is labelled JSON and any other body plain text.
        if (string.IsNullOrEmpty(response.ContentType))
            response.ContentType =
                errorResponse[0] == '{' && errorResponse[errorResponse.Length - 1] == '}'
                    ? "application/json" : "text/plain";

        return response.WriteAsync(errorResponse);
    }

    internal static DatabaseConnector CreateConnectionInfo(string name, string providerName, string connectionString)
    {
        return new DatabaseConnector(providerName, connectionString, name);
    }

    /// <summary>
    /// Expects "Basic " plus base64, skipping six characters and turning spaces back into '+'. The
    /// decoded ASCII text is split at the first colon only, so "u:p:q" gives user "u" and password
    /// "p:q". Text without a colon returns false; malformed base64 makes Convert.FromBase64String
    /// throw FormatException.
    /// </summary>
    internal static bool TryParseBasicAuth(string value, out string username, out string password)
    {
        string[] credentials = null;
        username = null;
        password = null;

        if (string.IsNullOrEmpty(value) ||
            !value.StartsWith("Basic", StringComparison.OrdinalIgnoreCase) ||
            (credentials = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(value.Substring(6).Replace(" ", "+"))).Split(':', 2)).Length != 2)
            return false;

        username = credentials[0];
        password = credentials[1];
        return true;
    }

    /// <summary>
    /// Case-insensitive substring match on known login-error texts; a null message counts as no
    /// failure.
    /// </summary>
    protected static bool IsLoginFailure(string message)
    {
        if (message == null) return false;

        if (message.IndexOf("Login failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
            message.IndexOf("Access denied", StringComparison.OrdinalIgnoreCase) >= 0) return true;

        return message.IndexOf("FATAL: 28P01:", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Fails when the API has no provider or connection string configured. Basic credentials from
    /// the Authorization header are applied to the connection string. Without them, a provider
    /// string holding a password must carry real credentials: empty values, "user", "username",
    /// "pass", "password" or an "xxx" prefix make the method return false.
    /// </summary>
    protected static bool TryGetRequestConnection(Microsoft.AspNetCore.Http.HttpRequest request, string apiName, out DatabaseConnector connection, out string username)
    {
        string providerName, connectionString, password;
        connection = null;
        username = null;

        providerName = Configuration["ConnectionStrings:" + apiName + ":ProviderName"];
        connectionString = Configuration["ConnectionStrings:" + apiName + ":ConnectionString"];

        if (string.IsNullOrEmpty(providerName) || string.IsNullOrEmpty(connectionString))
        {
            return false;
        }

        if (TryParseBasicAuth((string)request.Headers["Authorization"], out username, out password))
        {
            connectionString = ConnectionStringHelper.ApplyCredentials(providerName, connectionString, username, password);
        }
        else if (ConnectionStringHelper.ProviderHasPassword(providerName, connectionString))
        {
            // TryParseBasicAuth sets both outputs to null when it fails, so here they are read
            // from the connection string.
            if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                username = ConnectionStringParser.GetUserId(connectionString);
                password = ConnectionStringParser.GetPassword(connectionString);
            }

            if (string.IsNullOrEmpty(username) ||
                string.Equals(username, "user", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(password) ||
                string.Equals(password, "pass", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(username, "username", StringComparison.OrdinalIgnoreCase) ||
                username.StartsWith("xxx", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(password, "password", StringComparison.OrdinalIgnoreCase) ||
                password.StartsWith("xxx", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        connection = CreateConnectionInfo(apiName, providerName, connectionString);

        return true;
    }

    /// <summary>
    /// Commas and spaces both separate, and empty pieces are dropped: "a, b  c" gives three
    /// entries.
    /// </summary>
    protected static string[] SplitList(string text)
    {
        if (string.IsNullOrEmpty(text)) return new string[] { };

        return text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Each result, including null, is cached under its key, so lookups run at most once per key. A
    /// digit at any position after the first caches null without lookup; a name that is unknown or
    /// has LCID 4096 also becomes null.
    /// </summary>
    protected static System.Globalization.CultureInfo GetCulture(string key)
    {
        System.Globalization.CultureInfo cultureInfo = null;

        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        if (customCultures.TryGetValue(key, out cultureInfo))
        {
            return cultureInfo;
        }

        if (key.IndexOfAny(Digits) > 0)
        {
            customCultures[key] = null;
            return null;
        }

        try
        {
            cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(key);
            if (cultureInfo.LCID == 4096)
            {
                cultureInfo = null;
            }
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            cultureInfo = null;
        }

        customCultures[key] = cultureInfo;
        return cultureInfo;
    }

    internal static Uri BuildRequestUri(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var uriBuilder = new UriBuilder()
        {
            Scheme = request.Scheme,
            Host = request.Host.Host,
            Port = request.Host.Port.GetValueOrDefault(-1),
            Path = request.Path.ToString(),
            Query = request.QueryString.ToString()
        };

        return uriBuilder.Uri;
    }

    internal static Uri BuildUriWithPath(Microsoft.AspNetCore.Http.HttpRequest request, string url)
    {
        var baseUri = new UriBuilder()
        {
            Scheme = request.Scheme
        };

        var requestPort = request.Host.Port;

        baseUri.Host = request.Host.Host;

        baseUri.Path = url;

        // Port 80 and a missing port both leave UriBuilder's default port in place.
        if (requestPort.HasValue && requestPort.Value != 80)
        {
            baseUri.Port = requestPort.Value;
        }

        return baseUri.Uri;
    }

    protected static System.Collections.Generic.IDictionary<string, string> GetRequestHeaders(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var headers = new System.Collections.Generic.Dictionary<string, string>();
        using var headerEnumerator = request.Headers.GetEnumerator();
        while (headerEnumerator.MoveNext())
        {
            var currentHeader = headerEnumerator.Current;
            // A repeated header arrives as one StringValues, which converts to its values joined
            // with commas.
            headers[currentHeader.Key] = currentHeader.Value;
        }

        return headers;
    }

    /// <summary>
    /// Blocks the calling thread until the whole body is read; GET and HEAD give null.
    /// </summary>
    protected static string ReadBody(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var requestBody = ReadBodyAsync(request);
        requestBody.Wait();
        return requestBody.Result;
    }

    private static async Task<string> ReadBodyAsync(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        if (request.Method == "GET" ||
            request.Method == "HEAD")
            return null;

        // Disposing the reader also disposes the request body stream, so the body cannot be read
        // again afterwards.
        using var streamReader = new StreamReader(request.Body);
        return await streamReader.ReadToEndAsync();
    }
}
