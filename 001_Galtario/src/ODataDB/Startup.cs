namespace ODataDB
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.HttpOverrides;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using System;

    /// <summary>This class contains logic to set up the web server.</summary>
    public class Startup
    {
        /// <summary>Enables logging exceptions to the client.</summary>
        internal static bool IsDevelopment { get; private set; }

        /// <summary>Receives configuration settings from the appsettings.json file.</summary>
        internal static IConfiguration Configuration { get; private set; }

        /// <summary>Defines the environment in which the server hosting commands live.</summary>
        internal static IWebHostEnvironment WebHostEnvironment { get; private set; }

        /// <summary>Provides the logic for stopping and starting the web server.</summary>
        internal static IHostApplicationLifetime HostApplicationLifetime { get; private set; }

        /// <summary>Sends log messages of the server.</summary>
        internal static ILogger Logger { get; private set; }

        /// <summary>Constructs server connection settings.</summary>
        /// <param name="configuration">Configurable server connection settings.</param>
        public Startup(IConfiguration configuration) => Configuration = configuration;

        /// <summary>Adds services to the container.</summary>
        /// <param name="services">Contains mappings of service IDs to services and other configuration data.</param>
        public void ConfigureServices(IServiceCollection services) => services.Configure<ForwardedHeadersOptions>(options => options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto);

        /// <returns>Root for OData requests.</returns>
        internal static string GetApiRoot()
        {
            // An empty or missing setting gives "/v4/"; every root goes through FormatRoot.
            var root = Configuration["ApiRoot"];
            return FormatRoot(string.IsNullOrEmpty(root) ? "/v4" : root);
        }

        /// <returns>Root of resources for edit web pages.</returns>
        internal static string[] GetEditRoots()
        {
            var roots = Configuration["EditRoots"];
            // Space-separated list; without a setting only "/edit" is used.
            return string.IsNullOrEmpty(roots) ? new[] { "/edit" } : roots.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Adds a leading and a trailing slash when missing, so "api" becomes "/api/" and "/" is
        /// left as it is.
        /// </summary>
        private static string FormatRoot(string root)
        {
            if (!root.StartsWith("/", StringComparison.Ordinal))
                root = "/" + root;
            if (!root.EndsWith("/", StringComparison.Ordinal))
                root += "/";
            return root;
        }

        /// <summary>Adds contextual properties and middleware to handle requests.</summary>
        /// <param name="app">Builds the request pipeline.</param>
        /// <param name="env">Defines which server settings are used.</param>
        /// <param name="appLifetime">Used for notifying of the completion of startup and the start and end of shutdown.</param>
        /// <param name="logger">Used for logging errors.</param>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IHostApplicationLifetime appLifetime, ILogger<Startup> logger)
        {
            WebHostEnvironment = env; HostApplicationLifetime = appLifetime; Logger = logger;
            // Development mode shows exception pages and sets IsDevelopment, which the summary
            // says turns on sending exceptions to the client.
            if (env.IsDevelopment())
            {
                _ = app.UseDeveloperExceptionPage();
                IsDevelopment = true;
            }
            _ = app.UseForwardedHeaders();
            // UseDefaultFiles only rewrites the path, so it must come before UseStaticFiles.
            _ = app.UseDefaultFiles();
            _ = app.UseStaticFiles();
            _ = app.UseRouting();

            _ = app.UseEndpoints(endpoints =>
            {
                var api = GetApiRoot();
                var editRoots = GetEditRoots();

                // Joins the root and "{db}" directly; the root ends in a slash, so the default
                // pattern is "/v4/{db}/{**query}".
                _ = endpoints.MapMethods(api + "{db}/{**query}", new[] { "GET", "POST", "PUT", "PATCH", "MERGE", "DELETE", "HEAD" }, async context => await ODataRequestHandler.GetInstance().HandleRequest(context));
                // Each edit root gets its own GET route, and FormatRoot ensures the slash before
                // the query.
                foreach (var editRoot in editRoots)
                    _ = endpoints.MapGet(FormatRoot(editRoot) + "{**query}", async context => await ODataRequestHandler.GetInstance().ServeEditPage(context));
            });
        }
    }
}
