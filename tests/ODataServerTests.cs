/*
 * Hosts the real application in memory through WebApplicationFactory, adding configuration for the
 * API root and five named database connections. Tests check server-level behaviour: the static
 * edit page, an unknown database, a login challenge and the client limit. Several helpers are also
 * called directly: image detection, SimpleJson, argument parsing and URL templates.
 * ConsoleCollection makes one factory instance shared by every class marked Collection("Console").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>The web server as its own Startup builds it, with the databases below configured.</summary>
public class ODataServerFactory : WebApplicationFactory<ODataDB.Program>
{
    /// <summary>
    /// Each connection is a ProviderName plus ConnectionString under ConnectionStrings:{name}, and
    /// that name is the database segment of /v4/{name}/. The open and sqlite entries point at the
    /// same SQLite file.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ApiRoot"] = "/v4/",
            ["ConnectionStrings:locked:ProviderName"] = "Npgsql",
            ["ConnectionStrings:locked:ConnectionString"] = "Host=127.0.0.1;Database=odatatest;User ID=user;Password=pass",
            ["ConnectionStrings:open:ProviderName"] = "System.Data.SQLite",
            ["ConnectionStrings:open:ConnectionString"] = "Data Source=/tmp/odatatest.db",
            ["ConnectionStrings:mariadb:ProviderName"] = "MySqlConnector",
            ["ConnectionStrings:mariadb:ConnectionString"] = "Server=127.0.0.1;Port=3306;Database=odatatest;User ID=odata;Password=odata",
            ["ConnectionStrings:postgres:ProviderName"] = "Npgsql",
            ["ConnectionStrings:postgres:ConnectionString"] = "Host=127.0.0.1;Port=5432;Database=odatatest;User ID=odata;Password=odata",
            ["ConnectionStrings:sqlite:ProviderName"] = "System.Data.SQLite",
            ["ConnectionStrings:sqlite:ConnectionString"] = "Data Source=/tmp/odatatest.db",
        }));
}

/// <summary>
/// One server for all the tests: the request handler keeps the settings of the first server that
/// starts. The collection also keeps them apart from the tests that change the current folder,
/// where the test host reads its manifest.
/// </summary>
[CollectionDefinition("Console")]
public class ConsoleCollection : ICollectionFixture<ODataServerFactory>
{
}

[Collection("Console")]
public class ODataServerTests
{
    readonly ODataServerFactory factory;

    public ODataServerTests(ODataServerFactory factory) => this.factory = factory;

    [Fact]
    public async Task EditRootServesTheEditPage()
    {
        // /edit/ must return exactly the text of index.htm from the host's web root.
        var client = factory.CreateClient();
        var page = await client.GetStringAsync("/edit/");
        var webRoot = factory.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath;
        Assert.Equal(File.ReadAllText(Path.Combine(webRoot, "index.htm")), page);
    }

    [Fact]
    public async Task UnknownDatabaseIsNotFound()
    {
        // nosuchdb has no connection entry, so the server answers 404.
        var response = await factory.CreateClient().GetAsync("/v4/nosuchdb/Items");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task PlaceholderCredentialsAskForLogin()
    {
        // Requests to the locked connection get 401 with a Basic challenge in WWW-Authenticate.
        var response = await factory.CreateClient().GetAsync("/v4/locked/Items");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.StartsWith("Basic", response.Headers.WwwAuthenticate.ToString());
    }

    [Fact]
    public async Task ThirdClientOfUnlicensedServerIsRefused()
    {
        var client = factory.CreateClient();
        HttpResponseMessage response = null;
        // Three distinct X-Forwarded-For values make three clients. The first two must not be
        // refused, and response keeps only the last reply.
        foreach (var address in new[] { "10.1.0.1", "10.1.0.2", "10.1.0.3" })
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/v4/open/Items");
            request.Headers.Add("X-Forwarded-For", address);
            response = await client.SendAsync(request);
            if (address != "10.1.0.3")
                Assert.NotEqual(HttpStatusCode.Forbidden, response.StatusCode);
        }
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // The third client gets 403 with the handler singleton's LicenseLimitMessage as the body.
        Assert.Equal(ODataRequestHandler.GetInstance().LicenseLimitMessage, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void ImageDataIsRecognized()
    {
        object data = new byte[] { 0x4F, 0x4C, 0x45, 0x00, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00 };
        string contentType = null;
        // Both arguments are by ref. SniffImage sets the content type and replaces data with a
        // 9-byte array cut from the 13 given.
        ImageFormatDetector.SniffImage(ref data, ref contentType);
        Assert.Equal("image/png", contentType);
        Assert.Equal(9, ((byte[])data).Length);
        var exifJpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, 0x00, 0x10, 0x45, 0x78 };
        Assert.Equal("image/jpeg", ImageFormatDetector.GetMimeType(exifJpeg));
        Assert.Equal("JPG", ImageFormatDetector.GetImageFormat(exifJpeg));
    }

    [Fact]
    public void SimpleJsonReadsAndWritesPlainJson()
    {
        // Empty arrays parse as empty lists, with or without inner whitespace.
        var root = (IDictionary<string, object>)SimpleJson.DeserializeObject("{\"a\":[],\"b\":[ ],\"c\":\"caf\\u00e9\"}");
        Assert.Empty((IList<object>)root["a"]);
        Assert.Empty((IList<object>)root["b"]);
        var flat = new Dictionary<string, string>();
        // Only scalar values land in the flat dictionary, so array-valued a is skipped and only b
        // remains.
        SimpleJson.ParseInto("{\"a\":[],\"b\":1}", flat, null);
        Assert.Equal(new[] { "b" }, flat.Keys);
        Assert.Equal("\"caf\u00e9\"", root["c"]);
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // de-DE uses a comma as decimal separator. The output must still use dots for both the
            // double and the decimal.
            Assert.Equal("[1.5,2.25]", SimpleJson.SerializeToString(new List<object> { 1.5, 2.25m }));
        }
        finally
        {
            // Restored in finally so later code on this thread keeps the original culture.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TemplatesAndArgumentsKeepTheirText()
    {
        string name = null;
        var arguments = new List<string>();
        // Commas inside quotes do not split arguments, and each argument keeps its quote
        // characters.
        Assert.True(TemplateFormatter.TryParseArguments("f(\"a,b\",2)", ref name, arguments));
        Assert.Equal(new[] { "\"a,b\"", "2" }, arguments);
        // An unterminated quote makes parsing fail.
        Assert.False(TemplateFormatter.TryParseArguments("'open name", ref name, new List<string>()));
        string prefix = null, path = null;
        // A path equal to the prefix leaves an empty relative path.
        UrlTemplate.SplitRelativePath("/api", "/api", ref prefix, ref path);
        Assert.Equal("", path);
        // The value is percent-encoded, including /, ?, & and #, so it stays a single path
        // segment.
        Assert.Equal("http://host/items/a%2Fb%3Fc%26d%23e", UrlTemplate.FillPlaceholders("http://host/items/{id}", new Dictionary<string, object> { ["id"] = "a/b?c&d#e" }));
    }
}
