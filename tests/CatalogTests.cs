using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

// The service document and $metadata of each server's catalog, loaded by the running program.
[Collection("Console")]
public class CatalogTests
{
    static readonly XNamespace Edm = "http://docs.oasis-open.org/odata/ns/edm";
    readonly ODataServerFactory factory;

    public CatalogTests(ODataServerFactory factory) => this.factory = factory;

    /// <summary>
    /// Checks what every server holds (tables, the view, keys, foreign keys both ways) and returns
    /// the service document and the schema.
    /// </summary>
    async Task<(string Service, XElement Schema)> LoadAsync(string db)
    {
        var client = factory.CreateClient();
        var service = await client.GetStringAsync("/v4/" + db + "/");
        foreach (var set in new[] { "customers", "customer_totals", "orders", "order_lines" })
            Assert.Contains("{\"name\":\"" + set + "\",\"kind\":\"EntitySet\"", service);

        var schema = XDocument.Parse(await client.GetStringAsync("/v4/" + db + "/$metadata")).Descendants(Edm + "Schema").Single();
        XElement Type(string name) => schema.Elements(Edm + "EntityType").Single(e => (string)e.Attribute("Name") == name);
        string[] Keys(string name) => Type(name).Descendants(Edm + "PropertyRef").Select(p => (string)p.Attribute("Name")).ToArray();
        string Navigation(string name, string property) => (string)Type(name).Elements(Edm + "NavigationProperty").Single(n => (string)n.Attribute("Name") == property).Attribute("Type");

        Assert.Equal(new[] { "order_id", "line_no" }, Keys("order_lines"));
        Assert.Equal(new[] { "customer_id" }, Keys("customers"));
        Assert.Contains(Type("customer_totals").Elements(Edm + "Property"), p => (string)p.Attribute("Name") == "name" && (string)p.Attribute("Type") == "Edm.String");
        var ns = (string)schema.Attribute("Namespace");
        Assert.Equal("Collection(" + ns + ".orders)", Navigation("customers", "orders"));
        Assert.Equal(ns + ".customers", Navigation("orders", "customers"));
        Assert.Equal(ns + ".orders", Navigation("order_lines", "orders"));
        return (service, schema);
    }

    static void AssertFunctionImport(string service, XElement schema)
    {
        Assert.Contains("{\"name\":\"order_count\",\"kind\":\"FunctionImport\"", service);
        var function = schema.Elements(Edm + "Function").Single(f => (string)f.Attribute("Name") == "order_count");
        Assert.Equal("Edm.Int32", (string)function.Element(Edm + "ReturnType").Attribute("Type"));
        Assert.Single(schema.Descendants(Edm + "FunctionImport"), f => (string)f.Attribute("Name") == "order_count");
    }

    [Fact]
    public async Task MariaDbCatalog()
    {
        var (service, schema) = await LoadAsync("mariadb");
        AssertFunctionImport(service, schema);
        Assert.Single(schema.Descendants(Edm + "ActionImport"), a => (string)a.Attribute("Name") == "customer_orders");
    }

    [Fact]
    public async Task PostgreSqlCatalog()
    {
        var (service, schema) = await LoadAsync("postgres");
        AssertFunctionImport(service, schema);
    }

    [Fact]
    public async Task SQLiteCatalog()
    {
        await LoadAsync("sqlite");
    }
}
