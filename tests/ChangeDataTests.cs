/*
 * Exercises the server's write paths (POST, PUT, PATCH, MERGE, DELETE, $batch with change sets,
 * and function and action imports) over an in-process HTTP client, plus direct checks of the JSON
 * payload reader and the response-message parser. Most tests repeat the same requests against
 * mariadb, postgres and sqlite. Where a test writes rows, it usually sends its DELETEs before any
 * assertion, so a failing assertion does not leave rows behind. Send and Batch build the raw
 * requests, and Operation and ChangeSet assemble the multipart text that Batch posts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Each test writes customers and orders 80-89 only and deletes what it wrote.
[Collection("Console")]
public class ChangeDataTests
{
    /// <summary>
    /// Second path segment of /v4/{db}/..., matching connection names configured in
    /// ODataServerFactory.
    /// </summary>
    static readonly string[] Databases = { "mariadb", "postgres", "sqlite" };
    readonly HttpClient client;

    /// <summary>
    /// The factory is the shared Console collection fixture, so every test here talks to the same
    /// in-process server.
    /// </summary>
    public ChangeDataTests(ODataServerFactory factory) => client = factory.CreateClient();

    /// <summary>
    /// Accepts any verb name, including MERGE, because HttpMethod takes arbitrary strings. The
    /// status is not checked here, so callers can assert on 404 or 409.
    /// </summary>
    Task<HttpResponseMessage> Send(string method, string url, string json = null, string header = null, string value = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (header != null)
            request.Headers.TryAddWithoutValidation(header, value);
        return client.SendAsync(request);
    }

    [Fact]
    public async Task PostCreatesAnEntityOnce()
    {
        foreach (var db in Databases)
        {
            // Prefer return=representation must produce a 201 whose body holds the stored entity
            // and a Preference-Applied header echoing the preference.
            var created = await Send("POST", $"/v4/{db}/customers", "{\"customer_id\":81,\"name\":\"Zed\",\"city\":\"Rome\"}", "Prefer", "return=representation");
            // Same key 81 a second time, expected to give 409 Conflict.
            var duplicate = await Send("POST", $"/v4/{db}/customers", "{\"customer_id\":81,\"name\":\"Zed\"}");
            // With return=minimal the insert answers 204 with no entity body.
            var minimal = await Send("POST", $"/v4/{db}/customers", "{\"customer_id\":82,\"name\":\"Min\"}", "Prefer", "return=minimal");
            // In the JSON sent, the name holds an escaped backslash. The response must repeat it
            // still escaped, followed intact by the city property.
            var path = await Send("POST", $"/v4/{db}/customers", "{\"customer_id\":80,\"name\":\"C:\\\\users\",\"city\":\"Rome\"}");
            // Cleanup runs before the assertions, so a failed check still removes keys 80 to 82.
            await Send("DELETE", $"/v4/{db}/customers(81)");
            await Send("DELETE", $"/v4/{db}/customers(82)");
            await Send("DELETE", $"/v4/{db}/customers(80)");

            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            // The Location header uses the named-key form customer_id=81, not the bare (81) used
            // in request URLs.
            Assert.EndsWith($"/v4/{db}/customers(customer_id=81)", created.Headers.Location.ToString());
            Assert.Contains("\"city\":\"Rome\"", await created.Content.ReadAsStringAsync());
            Assert.Equal("return=representation", created.Headers.GetValues("Preference-Applied").Single());
            Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, minimal.StatusCode);
            Assert.Contains("\"name\":\"C:\\\\users\",\"city\":\"Rome\"", await path.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task PutPatchAndMergeUpdateByKey()
    {
        foreach (var db in Databases)
        {
            await Send("POST", $"/v4/{db}/customers", "{\"customer_id\":83,\"name\":\"Upd\"}");
            // PUT sends the whole entity and the response body must carry the new name.
            var put = await Send("PUT", $"/v4/{db}/customers(83)", "{\"customer_id\":83,\"name\":\"Put\"}");
            // With If-Match: * the PATCH only updates an existing row. The same request against
            // absent key 89 must give 404 instead of inserting it.
            var patch = await Send("PATCH", $"/v4/{db}/customers(83)", "{\"city\":\"Oslo\"}", "If-Match", "*");
            // MERGE goes out as a custom verb and must return the updated city, like PATCH.
            var merge = await Send("MERGE", $"/v4/{db}/customers(83)", "{\"city\":\"Kiel\"}");
            var missing = await Send("PATCH", $"/v4/{db}/customers(89)", "{\"city\":\"Oslo\"}", "If-Match", "*");
            // A date written through the API is compared like a filter's date literal.
            await Send("POST", $"/v4/{db}/orders", "{\"order_id\":83,\"customer_id\":83,\"order_date\":\"2023-04-01\"}");
            // Moves the order date one day later.
            await Send("PATCH", $"/v4/{db}/orders(83)", "{\"order_date\":\"2023-04-02\"}");
            // eq must find order 83 and gt must not. If the stored value carried a later time of
            // day, gt would match it.
            var equal = await Send("GET", $"/v4/{db}/orders?$filter=order_date eq 2023-04-02&$select=order_id");
            var later = await Send("GET", $"/v4/{db}/orders?$filter=order_date gt 2023-04-02&$select=order_id");
            await Send("DELETE", $"/v4/{db}/orders(83)");
            await Send("DELETE", $"/v4/{db}/customers(83)");

            Assert.Contains("\"name\":\"Put\"", await put.Content.ReadAsStringAsync());
            Assert.Contains("\"city\":\"Oslo\"", await patch.Content.ReadAsStringAsync());
            Assert.Contains("\"city\":\"Kiel\"", await merge.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Contains("\"order_id\":83", await equal.Content.ReadAsStringAsync());
            Assert.DoesNotContain("\"order_id\":83", await later.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task DeleteRemovesByKey()
    {
        foreach (var db in Databases)
        {
            await Send("POST", $"/v4/{db}/customers", "{\"customer_id\":84,\"name\":\"Del\"}");
            // The first DELETE of an existing key gives 204. Repeating it gives 404, so deletes of
            // absent rows are reported.
            Assert.Equal(HttpStatusCode.NoContent, (await Send("DELETE", $"/v4/{db}/customers(84)")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Send("DELETE", $"/v4/{db}/customers(84)")).StatusCode);
        }
    }

    /// <summary>
    /// One application/http part: part headers, a blank line, then the request line with an
    /// absolute localhost URL. Next comes an optional header, which must be a full "Name: value"
    /// line. Without json, a blank line ends the headers and no body follows. With json, a JSON
    /// Content-Type and the body follow. Every part ends in CRLF, so the next boundary starts on
    /// its own line.
    /// </summary>
    static string Operation(string db, string method, string url, string json = null, string header = null) =>
        "Content-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\n" +
        $"{method} http://localhost/v4/{db}/{url} HTTP/1.1\r\n" + (header == null ? "" : header + "\r\n") +
        (json == null ? "\r\n" : "Content-Type: application/json\r\n\r\n" + json) + "\r\n";

    /// <summary>
    /// Nests operations in a multipart/mixed part with inner boundary cs. Each operation is
    /// preceded by --cs, and --cs-- closes the set.
    /// </summary>
    static string ChangeSet(params string[] operations) =>
        "Content-Type: multipart/mixed; boundary=cs\r\n\r\n--cs\r\n" + string.Join("--cs\r\n", operations) + "--cs--\r\n";

    /// <summary>
    /// Parts may be plain operations or ChangeSet text, separated by the outer boundary b.
    /// </summary>
    Task<HttpResponseMessage> Batch(string db, string prefer, params string[] parts)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"/v4/{db}/$batch");
        request.Content = new StringContent("--b\r\n" + string.Join("--b\r\n", parts) + "--b--\r\n");
        // Content-Type takes one value, so StringContent's default text/plain is removed before
        // the multipart type with boundary b is set.
        request.Content.Headers.Remove("Content-Type");
        request.Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/mixed; boundary=b");
        if (prefer != null)
            request.Headers.TryAddWithoutValidation("Prefer", prefer);
        return client.SendAsync(request);
    }

    [Fact]
    public async Task BatchRunsReadsAndChangeSetsAsTransactions()
    {
        foreach (var db in Databases)
        {
            // A read outside any change set, then a change set that inserts 85 and patches it. The
            // response must show the read row, a 201 and the patched city, and the later DELETE of
            // 85 returning 204 shows the change set committed.
            var done = await Batch(db, null, Operation(db, "GET", "customers(1)"),
                ChangeSet(Operation(db, "POST", "customers", "{\"customer_id\":85,\"name\":\"Tx\"}"),
                    Operation(db, "PATCH", "customers(85)", "{\"city\":\"Lyon\"}")));
            // The second insert reuses existing key 1. The batch answers 500, and the later DELETE
            // of 86 returning 404 shows the first insert was rolled back.
            var failed = await Batch(db, null, ChangeSet(Operation(db, "POST", "customers", "{\"customer_id\":86,\"name\":\"Tx\"}"),
                Operation(db, "POST", "customers", "{\"customer_id\":1,\"name\":\"Dup\"}")));
            // With odata.continue-on-error the failing change set does not stop the following GET
            // of customer 3.
            var goesOn = await Batch(db, "odata.continue-on-error", ChangeSet(Operation(db, "POST", "customers", "{\"customer_id\":1,\"name\":\"Dup\"}")),
                Operation(db, "GET", "customers(3)"));
            // The operation's own If-Match forbids an upsert of the missing row.
            var guarded = await Batch(db, null, Operation(db, "PATCH", "customers(88)", "{\"customer_id\":88,\"name\":\"Ups\"}", "If-Match: *"));
            // These DELETEs clean up and also reveal which rows exist: 204 for committed 85, 404
            // for rolled-back 86 and never-inserted 88.
            var deleted = await Send("DELETE", $"/v4/{db}/customers(85)");
            var rolledBack = await Send("DELETE", $"/v4/{db}/customers(86)");
            var notInserted = await Send("DELETE", $"/v4/{db}/customers(88)");

            var text = await done.Content.ReadAsStringAsync();
            Assert.Contains("\"name\":\"Alfred\"", text);
            Assert.Contains("HTTP/1.1 201", text);
            Assert.Contains("\"city\":\"Lyon\"", text);
            Assert.Equal(HttpStatusCode.NoContent, deleted.StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, rolledBack.StatusCode);
            Assert.Contains("\"name\":\"Carlos\"", await goesOn.Content.ReadAsStringAsync());
            Assert.Contains("HTTP/1.1 404", await guarded.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, notInserted.StatusCode);
        }
    }

    [Fact]
    public void ReadersKeepNestedValuesAndStatusDescriptions()
    {
        var reader = new JsonPayloadReader("{\"a\":{\"b\":1},\"c\":[2],\"d\":{\"e\":3}}");
        // Advance is called until it returns false, after which GetResult holds the parsed entry.
        while (reader.Advance()) { }
        var entry = (FeedEntry)reader.GetResult();
        // Nested objects stay FeedEntry and arrays stay List<object> rather than being flattened
        // into the parent.
        Assert.IsType<FeedEntry>(entry.Properties[0].Value);
        Assert.IsType<List<object>>(entry.Properties[1].Value);
        Assert.IsType<FeedEntry>(entry.Properties[2].Value);

        // The text after the status code on the status line becomes StatusDescription.
        var status = new ODataResponseMessage("HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\n\r\n");
        Assert.Equal(404, status.StatusCode);
        Assert.Equal("Not Found", status.StatusDescription);
    }

    [Fact]
    public async Task FunctionImportReturnsTheFunctionValue()
    {
        foreach (var db in new[] { "mariadb", "postgres" })
            Assert.Contains("\"value\":2", await client.GetStringAsync($"/v4/{db}/order_count(customer=1)"));
        // Functions returning rows or a table are read as a collection of their result type.
        var metadata = await client.GetStringAsync("/v4/postgres/$metadata");
        // Newlines are removed because Regex's . does not match them, and the pattern has to span
        // from the Function element to its ReturnType.
        Assert.Matches("<Function Name=\"orders_of\">.*<ReturnType Type=\"Collection\\(public.orders_ofResult\\)\"", metadata.Replace("\n", ""));
        var orders = await client.GetStringAsync("/v4/postgres/orders_of(customer=1)");
        // Exactly orders 10 and 11, in that order.
        Assert.Equal(new[] { "10", "11" }, System.Text.RegularExpressions.Regex.Matches(orders, "\"order_id\":(\\d+)").Select(m => m.Groups[1].Value));
        // Amounts keep their written scale, trailing zero included.
        Assert.Contains("\"value\":[{\"order_id\":10,\"amount\":100.50},{\"order_id\":12,\"amount\":75.25}]", (await client.GetStringAsync("/v4/postgres/big_orders(minimum=50)")).Replace("\n", ""));
    }

    [Fact]
    public async Task ActionImportRunsTheProcedure()
    {
        // An action import is a POST whose JSON body names the parameters. It answers 204 when
        // nothing is returned.
        var response = await Send("POST", "/v4/mariadb/customer_orders", "{\"customer\":1}");
        await Send("POST", "/v4/postgres/customers", "{\"customer_id\":87,\"name\":\"Act\"}");
        var renamed = await Send("POST", "/v4/postgres/rename_customer", "{\"customer\":87,\"new_name\":\"Ran\"}");
        var moved = await Send("POST", "/v4/postgres/set_city", "{\"customer\":87,\"new_city\":\"Sevilla\"}");
        // Reads customer 87 after both actions, so the assertion sees the rename and the city
        // change together.
        var entry = await client.GetStringAsync("/v4/postgres/customers(87)");
        await Send("DELETE", "/v4/postgres/customers(87)");

        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, renamed.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, moved.StatusCode);
        Assert.Contains("\"name\":\"Ran\",\"city\":\"Sevilla\"", entry);
    }
}
