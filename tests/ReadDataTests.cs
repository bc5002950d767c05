/*
 * Read-side tests send GETs through the shared in-process server and inspect the OData JSON
 * returned for entity sets, single and compound keys, navigation, $filter, $select, $orderby,
 * $top, $skip, $count, $search, nested $expand, $value, $ref, paging via Prefer, and client
 * errors. Expected values come from rows already seeded in the test databases. Get parses the body
 * only after checking for a success status.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

/// <summary>GET requests read rows as OData JSON from the test databases, through the server.</summary>
[Collection("Console")]
public class ReadDataTests
{
    readonly ODataServerFactory factory;

    public ReadDataTests(ODataServerFactory factory) => this.factory = factory;

    /// <summary>
    /// The body text is the message of Assert.True, so a failing status shows the server's error
    /// text.
    /// </summary>
    async Task<JsonElement> Get(string path, string prefer = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (prefer != null) request.Headers.Add("Prefer", prefer);
        var response = await factory.CreateClient().SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// For plain-text replies such as $value and $count.
    /// </summary>
    async Task<string> GetText(string path) => await factory.CreateClient().GetStringAsync(path);

    [Fact]
    public async Task EntitySetListsRows() =>
        Assert.Equal("Alfred", (await Get("/v4/postgres/customers")).GetProperty("value")[0].GetProperty("name").GetString());

    [Fact]
    public async Task EntityByCompoundKey() =>
        Assert.Equal("Cake", (await Get("/v4/sqlite/order_lines(order_id=10,line_no=2)")).GetProperty("product").GetString());

    [Fact]
    public async Task EntityBySingleKey() =>
        Assert.Equal("Paris", (await Get("/v4/mariadb/customers(2)")).GetProperty("city").GetString());

    [Fact]
    public async Task NavigationPropertyReadsRelatedRows() =>
        Assert.Equal(2, (await Get("/v4/mariadb/customers(1)/orders")).GetProperty("value").GetArrayLength());

    [Fact]
    public async Task FilterWithStringAndDateFunctions()
    {
        // and binds tighter than or, so rows match either both conditions or key 1. The result is
        // then ordered 2, 1 by $orderby desc. Newlines are stripped so server formatting does not
        // matter.
        var rows = (await Get("/v4/postgres/customers?$filter=contains(name,'e') and year(created) ge 2021 or customer_id eq 1&$select=customer_id&$orderby=customer_id desc")).GetProperty("value");
        Assert.Equal("[{\"customer_id\":2},{\"customer_id\":1}]", rows.GetRawText().Replace("\n", "").Replace("\r", ""));
        foreach (var db in new[] { "mariadb", "postgres", "sqlite" })
        {
            rows = (await Get($"/v4/{db}/orders?$filter=order_date eq 2023-02-10&$select=order_id")).GetProperty("value");
            // The database name is prefixed to both strings so a failure message shows which
            // database differed.
            Assert.Equal(db + "[{\"order_id\":11}]", db + rows.GetRawText().Replace("\n", "").Replace("\r", ""));
            rows = (await Get($"/v4/{db}/orders?$filter=order_date le 2023-02-10&$select=order_id")).GetProperty("value");
            Assert.Equal(db + "[{\"order_id\":10},{\"order_id\":11}]", db + rows.GetRawText().Replace("\n", "").Replace("\r", ""));
        }
        // A double-quoted string literal is accepted like a single-quoted one.
        rows = (await Get("/v4/sqlite/customers?$filter=name eq \"Alfred\"&$select=customer_id")).GetProperty("value");
        Assert.Equal("[{\"customer_id\":1}]", rows.GetRawText().Replace("\n", "").Replace("\r", ""));
        // The alias @p is replaced by the value given in its own query option.
        rows = (await Get("/v4/sqlite/customers?$filter=contains(name, @p)&@p='rth'&$select=customer_id")).GetProperty("value");
        Assert.Equal("[{\"customer_id\":2}]", rows.GetRawText().Replace("\n", "").Replace("\r", ""));
    }

    [Fact]
    public async Task FilterParserGroupsFromTheLeftAndKeepsObjects()
    {
        // "a sub b sub c" is "(a sub b) sub c".
        Assert.Equal("c", new QueryParser("a sub b sub c").Root.Children[1].Value);
        var entry = ((System.Collections.IList)new QueryParser("{a:{b:1}}").Root.Value)[0];
        // Entries of an object literal carry a list as their Value, read here through reflection.
        Assert.IsAssignableFrom<System.Collections.IList>(entry.GetType().GetProperty("Value").GetValue(entry));
        var response = await factory.CreateClient().GetAsync("/v4/sqlite/customers?$filter=name eq {}");
        // An object literal inside $filter is refused with 406.
        Assert.Equal(HttpStatusCode.NotAcceptable, response.StatusCode);
    }

    [Fact]
    public async Task TopSkipAndCount()
    {
        var page = await Get("/v4/sqlite/customers?$filter=customer_id le 3&$top=1&$skip=1&$count=true");
        // @odata.count is 3, counted before $skip=1 and $top=1 leave only key 2.
        Assert.Equal(3, page.GetProperty("@odata.count").GetInt32());
        Assert.Equal(2, page.GetProperty("value")[0].GetProperty("customer_id").GetInt32());
        var rows = (await Get("/v4/sqlite/customers")).GetProperty("value").GetArrayLength();
        // /$count returns the bare number, equal to the length of the full list.
        Assert.Equal(rows.ToString(), await GetText("/v4/sqlite/customers/$count"));
        // A view has no key to order by and $top has no filter before it.
        foreach (var db in new[] { "mariadb", "postgres", "sqlite" })
            Assert.Equal("Alfred", (await Get($"/v4/{db}/customer_totals?$top=1")).GetProperty("value")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task SearchFindsText() =>
        Assert.Equal("Carlos", (await Get("/v4/mariadb/customers?$search=Madrid")).GetProperty("value")[0].GetProperty("name").GetString());

    [Fact]
    public async Task ExpandWithNestedOptions()
    {
        // Nested options are separated by semicolons. The amount filter leaves one order, whose
        // expanded lines number two.
        var customer = await Get("/v4/postgres/customers(1)?$expand=orders($filter=amount gt 50;$expand=order_lines($select=product))");
        var orders = customer.GetProperty("orders");
        Assert.Equal(1, orders.GetArrayLength());
        Assert.Equal(2, orders[0].GetProperty("order_lines").GetArrayLength());
    }

    [Fact]
    public async Task ValueOfProperty() => Assert.Equal("Bertha", await GetText("/v4/sqlite/customers(2)/name/$value"));

    [Fact]
    public async Task ReferencesOfNavigation() =>
        Assert.EndsWith("/v4/mariadb/orders(12)", (await Get("/v4/mariadb/customers(2)/orders/$ref")).GetProperty("value")[0].GetProperty("@odata.id").GetString());

    [Fact]
    public async Task MaxPageSizeGivesNextLink()
    {
        // Three matching rows with a page size of 2 give two rows plus a nextLink. Following the
        // link with the same preference starts at key 3.
        var page = await Get("/v4/postgres/customers?$filter=customer_id le 3", "odata.maxpagesize=2");
        Assert.Equal(2, page.GetProperty("value").GetArrayLength());
        var next = await Get(page.GetProperty("@odata.nextLink").GetString(), "odata.maxpagesize=2");
        Assert.Equal(3, next.GetProperty("value")[0].GetProperty("customer_id").GetInt32());
        var request = new HttpRequestMessage(HttpMethod.Get, "https://localhost/v4/postgres/customers");
        request.Headers.Add("Prefer", "odata.maxpagesize=2");
        page = JsonDocument.Parse(await (await factory.CreateClient().SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
        // The nextLink keeps the scheme and host of the request.
        Assert.StartsWith("https://localhost/v4/postgres/customers?", page.GetProperty("@odata.nextLink").GetString());
    }

    [Theory]
    [InlineData("/v4/sqlite/customers?$filter=nosuch eq 1")]
    [InlineData("/v4/sqlite/customers?$top=x")]
    [InlineData("/v4/sqlite/customers?$top=3000000000")]
    public async Task BadOptionOrPropertyIsClientError(string path)
    {
        var response = await factory.CreateClient().GetAsync(path);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
