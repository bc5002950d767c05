using Galtario.Data.ODataDB;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ODataDB;
using System;
using System.Net;
using System.Threading.Tasks;

/// <summary>
/// Answers the requests of the route {ApiRoot}{db}/{**query}: finds the database, applies the
/// licence limit and hands the request to the query or batch processor. One instance serves all
/// requests.
/// </summary>
internal class ODataRequestHandler : GatewayBase
{
    private static readonly object instanceLock = new object();
    private static ODataRequestHandler instance;

    private ODataRequestHandler()
        : base(true, Startup.Configuration, Startup.WebHostEnvironment)
    {
    }

    internal static ODataRequestHandler GetInstance()
    {
        lock (instanceLock)
        {
            if (instance == null)
                instance = new ODataRequestHandler();
            return instance;
        }
    }

    internal async Task HandleRequest(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var apiName = request.RouteValues["db"] as string;
        var query = request.RouteValues["query"] as string ?? string.Empty;

        DatabaseConnector connection;
        string username;
        if (!TryGetRequestConnection(request, apiName, out connection, out username))
        {
            // A database with no settings is unknown; a configured one without usable credentials
            // asks the client to log in.
            if (string.IsNullOrEmpty(Configuration["ConnectionStrings:" + apiName + ":ProviderName"]) ||
                string.IsNullOrEmpty(Configuration["ConnectionStrings:" + apiName + ":ConnectionString"]))
                await WriteErrorResponse(response, HttpStatusCode.NotFound, null);
            else
                await WriteErrorResponse(response, HttpStatusCode.Unauthorized, null);
            return;
        }

        var client = context.Connection.RemoteIpAddress?.ToString();
        if (!IsWithinLicenseLimit(client, connection.ConnectionString) || !TryRegisterKey(client, connection.ConnectionString))
        {
            await WriteErrorResponse(response, HttpStatusCode.Forbidden, LicenseLimitMessage);
            return;
        }

        // A first segment naming a culture selects the language of the model and is part of the
        // service root.
        var language = query.Split('/')[0];
        var culture = GetCulture(language);
        var state = new RequestState
        {
            Connection = connection,
            DatabaseName = apiName,
            UserName = username,
            Language = culture?.Name,
            ServiceRoot = BuildUriWithPath(request, Startup.GetApiRoot() + apiName + "/" + (culture == null ? string.Empty : language + "/")),
            Accept = request.Headers["Accept"]
        };
        state.Options.Parse(string.Join(",", SplitList(request.Headers["Prefer"])));

        try
        {
            var url = UriRewriter.ResolveParameterAliases(UriRewriter.EscapeQuotedSegments(BuildRequestUri(request)));
            using var requestMessage = new ODataResponseMessage(request.Method, url, GetRequestHeaders(request), ReadBody(request));
            using var responseMessage = new ODataResponseMessage();

            // The model of the database, loaded once and kept unless DisableMetadataCache is set.
            var model = MetadataWriter.GetModel(apiName, connection, DisableMetadataCache);
            model.ApplyTranslations(state.Language);
            state.Model = model;
            state.Container = model.CurrentItem;
            var path = culture == null ? query : query.Substring(language.Length).TrimStart('/');

            if (path.Length == 0 && (request.Method == "GET" || request.Method == "HEAD"))
                MetadataWriter.WriteServiceDocument(model, state.ServiceRoot, responseMessage);
            else if (path == "$metadata")
                MetadataWriter.WriteMetadata(apiName, model, responseMessage);
            else if (query.EndsWith("$batch", StringComparison.Ordinal))
                ODataBatchProcessor.HandleBatch(state, requestMessage, responseMessage);
            else if (request.Method == "GET" || request.Method == "HEAD")
                ODataRequestProcessor.HandleQuery(state, requestMessage, responseMessage);
            else
                ODataBatchProcessor.HandleOperation(state, requestMessage, responseMessage);

            await WriteResponse(response, responseMessage.StatusCode, responseMessage.Headers, responseMessage.Content);
        }
        catch (Exception ex)
        {
            Startup.Logger?.LogError(ex, "{0} {1}", request.Method, request.Path);
            // A login refused by the database server becomes a request for credentials.
            if (IsLoginFailure(ex.Message))
                ex = new HttpStatusException(HttpStatusCode.Unauthorized, apiName);
            using var errorMessage = new ODataResponseMessage(ex);
            // In development the whole exception, with its stack, goes to the client.
            if (Startup.IsDevelopment && errorMessage.StatusCode != (int)HttpStatusCode.Unauthorized)
                errorMessage.Content = "<StatusDescription><![CDATA[" + ex + "]]></StatusDescription>";
            await WriteResponse(response, errorMessage.StatusCode, errorMessage.Headers, errorMessage.Content);
        }
    }
}
