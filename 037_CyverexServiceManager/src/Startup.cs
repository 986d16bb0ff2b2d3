using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.Agents.Extensions;
using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Audit.Extensions;
using Cyverex.ServiceManager.Authentication.Extensions;
using Cyverex.ServiceManager.Authorization;
using Cyverex.ServiceManager.AzureSync.Extensions;
using Cyverex.ServiceManager.Backup.Extensions;
using Cyverex.ServiceManager.Cache.Extensions;
using Cyverex.ServiceManager.Cloud;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Configuration.Extensions;
using Cyverex.ServiceManager.Configuration.Routing.Extensions;
using Cyverex.ServiceManager.Extensions;
using Cyverex.ServiceManager.Filter;
using Cyverex.ServiceManager.ForestRecovery.Contracts.Extensions;
using Cyverex.ServiceManager.Health.Extentions;
using Cyverex.ServiceManager.Http;
using Cyverex.ServiceManager.Jobs;
using Cyverex.ServiceManager.JsonScheme.Api.DependencyInjection;
using Cyverex.ServiceManager.Licensing.Extensions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Logging.Extensions;
using Cyverex.ServiceManager.Notifications.DependencyInjection;
using Cyverex.ServiceManager.Office365.Crawler.Extensions;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.Office365.Extensions;
using Cyverex.ServiceManager.Office365.Teams.Extensions;
using Cyverex.ServiceManager.Plugins.Extensions;
using Cyverex.ServiceManager.Policy.Extensions;
using Cyverex.ServiceManager.PowerShell;
using Cyverex.ServiceManager.Provider.Extensions;
using Cyverex.ServiceManager.Queries.Extensions;
using Cyverex.ServiceManager.Reporting.Extensions;
using Cyverex.ServiceManager.Retention.Extensions;
using Cyverex.ServiceManager.RiskAssessment.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Extensions;
using Cyverex.ServiceManager.Scripting.Extensions;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Service.Contracts.Settings;
using Cyverex.ServiceManager.Service.Extensions;
using Cyverex.ServiceManager.Statistics.Extensions;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.Management.Extensions;
using Cyverex.ServiceManager.UIScheme.Api;
using Cyverex.ServiceManager.UIScheme.Api.DependencyInjection;
using Cyverex.ServiceManager.UserInterface.Extensions;
using Ensure.That;
using log4net;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Formatter;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Swashbuckle.AspNetCore.Swagger;

namespace Cyverex.ServiceManager
{
    internal class Startup
    {
        private readonly IConfiguration configuration;
        private readonly IWebHostEnvironment environment;
        private readonly ILog logger;
        private readonly IConsoleLog consoleLog;
        private readonly IFactory<IMessageLogger> messageLogger;
        private readonly HstsSettings hstsSettings;
        /// <summary>
        /// HTTPS-only is the default unless configuration turns it off.
        /// </summary>
        private readonly bool useHttpsOnly = true;

        public Startup(IWebHostEnvironment environment,
                    IConfiguration configuration,
                    ILog logger,
                    IConsoleLog consoleLog,
                    IFactory<IMessageLogger> messageLogger)
        {
            EnsureArg.IsNotNull(environment, nameof(environment));
            EnsureArg.IsNotNull(configuration, nameof(configuration));
            EnsureArg.IsNotNull(logger, nameof(logger));

            this.environment = environment;
            this.configuration = configuration;
            this.logger = logger;
            this.messageLogger = messageLogger;
            this.consoleLog = consoleLog;

            // Falls back to true when the key is absent, matching the field's default.
            useHttpsOnly = configuration.GetValue("useHttpsOnly", useHttpsOnly);
            // A missing HstsSettings section yields an instance with default values instead of
            // null.
            hstsSettings = configuration.GetSection(nameof(HstsSettings)).Get<HstsSettings>() ?? new();
            // Logs from the constructor, so the configuration is written out before any services
            // are registered.
            LogConfigSettings();
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            try
            {
                // Configure the service
                consoleLog.Info("Starting service initialization...");
                // Makes relative paths resolve against the entry assembly's folder, not the
                // directory the process was started from. It runs before any registration that may
                // read files by relative path.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!);

                if (useHttpsOnly)
                {
                    if (hstsSettings?.Enabled == true)
                    {
                        logger.Info("Adding HSTS support");
                        services.AddHsts(options =>
                        {
                            options.Preload = hstsSettings.Preload;
                            options.IncludeSubDomains = hstsSettings.IncludeSubDomains;
                            foreach (var host in hstsSettings.ExcludedHosts)
                            {
                                options.ExcludedHosts.Add(host);
                            }
                        });
                    }

                    logger.Info("Adding HTTPS redirection");
                    services.AddHttpsRedirection(options =>
                    {
                        // 307 keeps the request method and body on redirect, unlike 301 or 302,
                        // which clients may turn into GET.
                        options.RedirectStatusCode = 307;
                    });
                }

                // The "as" cast registers null if the injected configuration is not an
                // IConfigurationRoot.
                services.AddSingleton(provider => configuration as IConfigurationRoot);
                services.AddOptions();
                services.AddOData();
                services.AddODataQueryFilter();
                services.AddScoped<ODataQuerySettings>();

                services.AddCors(options =>
                {
                    // This policy is only applied in development (see UseCors in Configure).
                    options.AddPolicy("DebugCorsPolicy", builder => builder
                        .WithOrigins("http://localhost:3000", "http://localhost:3001", "http://localhost",
                            "https://localhost")
                        .AllowAnyHeader().AllowCredentials().AllowAnyMethod());
                });

                // Common Services
                services.AddHealths()
                .AddLoggingServices() // Added early on as dependant of ConfigService
                .AddCacheServices(configuration) // Added early on as dependant of ConfigService
                .AddCommonServices(configuration) // Added early on as dependant of ConfigService
                .AddSystemServices(configuration) // Added early on as dependant of other services
                .AddPluginServices(configuration) // Add early on
                .AddSchemaServices(false) // Added early on
                .AddPowerShellServices(configuration) // Added early - Remote Execution, ESXi, Windows Services, etc
                .AddProviderServices()
                .AddPolicyServices(configuration)
                .ConfigureSwagger(configuration, environment)
                .AddConfigServices(configuration)
                .AddNotifications(configuration)
                .AddAdGraphServices(configuration)
                .AddAuditServices(configuration)
                .AddBackupServices(configuration)
                .AddAlertingServices()
                .AddMsGraphServices(configuration)
                .AddAzureSyncServices(configuration)
                .AddExchangeServices(configuration)
                .AddUiSchemeApi()
                .AddJsonScheme(configuration)
                .AddTeamsServices(configuration)
                .AddCrawlerServices(configuration)
                .AddJobServices(configuration)
                .AddAuthenticationServices(configuration)
                .AddAuthorizationServices(configuration)
                .AddStorageServices(configuration)
                .AddStorageManagementServices(configuration)
                .AddRetentioncServices()
                .AddLicensingServices(configuration)
                .AddStatisticsServices()
                .AddQueryServices()
                .AddReportingServices()
                .AddAgentServices(configuration)
                .AddForestRecovery(configuration)
                .AddCloudServices(configuration)
                .AddScriptingServices()
                .AddRiskServices()
                .AddUISettingsServices()
                .AddMvc(options =>
                {
                    // UseMvc with a route builder, as used in Configure, needs endpoint routing
                    // turned off here.
                    options.EnableEndpointRouting = false;

                    // Add default OData formatters, in case headers are not present
                    var outputFormatters = options.OutputFormatters.OfType<ODataOutputFormatter>().Where(
                        _ => _.SupportedMediaTypes.Count == 0);
                    foreach (var outputFormatter in outputFormatters)
                    {
                        outputFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue(
                            "application/prs.odatatestxx-odata"));
                    }

                    var inputFormatters = options.InputFormatters.OfType<ODataInputFormatter>()
                        .Where(_ => _.SupportedMediaTypes.Count == 0);
                    foreach (var inputFormatter in inputFormatters)
                    {
                        inputFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue(
                            "application/prs.odatatestxx-odata"));
                    }

                    // Matches the OData services for error handling too
                    options.Filters.Add(new KnownExceptionFilterAttribute(logger));
                })
                .AddJsonSchemeApi()
                .AddApplicationPart(typeof(GraphUISchemeController).Assembly) // Required - do not remove!
                .AddNewtonsoftJson(ConfigureJsonSesttings)
                .AddControllersAsServices();
            }
            catch (Exception ex)
            {
                consoleLog.Error("Service initialization has failed", ex);
                // Reporting is wrapped in its own try so that a failing message logger cannot
                // replace the original exception. The bare throw below rethrows that exception
                // with its stack intact.
                try
                {
                    AsyncHelper.Run(() =>
                    this.messageLogger.GetInstance().LogMessageAsync(null, null, null, null, EventLogId.ServiceStartFailed, null, ex.ToExecutionErrors()));
                }
                catch // Cannot log
                {
                    // Do nothing
                }
                throw;
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public virtual void Configure(IApplicationBuilder app, IHostApplicationLifetime appLifetime,
            IServiceProvider serviceProvider)
        {
            consoleLog.Info("Starting application configuration...");
            try
            {
                logger.Info("Configuring environment: " + environment.EnvironmentName);
                app.UseContextLogging()
                 .UseMiddleware<HeaderValidationMiddleware>();

                // Development applications will use a softer CORS policy
                if (environment.IsDevelopment())
                {
                    app.UseCors("DebugCorsPolicy");
                }

                app.UseMiddleware<AddResponseHeaderMiddleware>();

                app.UseMiddleware<HandleUnauthorizedRequestMiddleware>();

                // Redirection & HSTS middleware can be added at ingress via traefik : https://docs.microsoft.com/en-us/aspnet/core/security/enforcing-ssl?view=aspnetcore-5.0&tabs=visual-studio
                if (useHttpsOnly)
                {
                    if (hstsSettings?.Enabled == true)
                    {
                        logger.Info("Using HSTS");
                        // HSTS headers are added only when HTTPS-only is set and HSTS is enabled.
                        // It is registered before redirection.
                        app.UseHsts();
                    }

                    logger.Info("Using HTTPS redirection");
                    app.UseHttpsRedirection();
                }
                else
                {
                    // When HTTPS-only is off, remote requests are handled by this middleware
                    // instead of the standard redirection.
                    app.UseMiddleware<RedirectRemoteRequestToHttpsMiddleware>();
                }

                app.UseJsonScheme();
                // Runs after the rest of the pipeline so it can rewrite the finished response. A
                // 302 whose Location starts with the out-of-band OAuth URN is sent to the redirect
                // page instead. For example, "urn:ietf:wg:oauth:2.0:oob?code=x" becomes
                // "/guardian/account/redirect-page?returnUrl=" followed by the URL-encoded
                // original.
                app.Use(async (context, next) =>
                    {
                        await next();
                        // Only 302 is inspected. Other redirect codes pass through unchanged.
                        if (context.Response.StatusCode == 302)
                        {
                            // Ordinal comparison, so the prefix must match exactly, including
                            // case.
                            if (context.Response.Headers["Location"].ToString().StartsWith("urn:ietf:wg:oauth:2.0:oob",
                                StringComparison.Ordinal))
                            {
                                var newUrl = QueryHelpers.AddQueryString("/guardian/account/redirect-page",
                                    "returnUrl", context.Response.Headers["Location"]!);
                                context.Response.Headers["Location"] = (Microsoft.Extensions.Primitives.StringValues)newUrl;
                            }
                        }
                    });

                // Resolves the wwwroot paths used by the physical file providers below.
                var fileSystemManager = serviceProvider.GetService<IFileSystemService>();

                // Order matters. Routing must come before authentication and authorization, and
                // UseMvc comes before the static file handlers, so MVC and OData routes are
                // matched first.
                app
                    .UseSchemaServices()
                    .UseSystemServices()
                    .UseStorageServices()
                    .UseStorageManagementServices()
                    .UseManagementSystemsServices()
                    .UseRouting()
                    .UseAuthentication()
                    .UseAuthorization()
                    .UseAuthorizationServices()
                    .UseSwagger()
                    .UseJobServices()
                    .UsePowerShellServices()
                    .UseSwaggerUI(c =>
                    {
                        c.SwaggerEndpoint("/swagger/v1/swagger.json", "Cyverex API v1");
                        c.OAuthClientId("YOUR_OAUTH_CLIENT_ID");
                    })
                    .AddRedirections()
                    .UseMvc(builder =>
                    {
                        ConfigureOdataRoutes(app, builder);
                    })
                    .UseDefaultFiles()
                    .UseStaticFiles(new StaticFileOptions
                    {
                        OnPrepareResponse = ctx =>
                        {
                            // The service worker is sent with no-cache so browsers revalidate it
                            // and pick up new versions.
                            if (ctx.File.Name == "service-worker.js")
                            {
                                ctx.Context.Response.Headers.Append("Cache-Control", "public, no-cache");
                            }
                        },
                    })
                    .UseStaticFiles(new StaticFileOptions
                    {
                        FileProvider = new PhysicalFileProvider(fileSystemManager.GetFullPath(@"wwwroot/themes")),
                        RequestPath = new PathString(@"/themes")
                    })
                    .UseStaticFiles(new StaticFileOptions
                    {
                        FileProvider = new PhysicalFileProvider(fileSystemManager.GetFullPath("wwwroot")),
                        RequestPath = new PathString(string.Empty)
                    })
                    .UseSerializationServices()
                    .UseNotifications();

                app.UseHealths();

                // Maps the account sign-in, sign-out and callback routes and the error page to
                // their controller actions.
                app.UseEndpoints(endpoints =>
                    {
                        // ---------- REGISTERING CUSTOM MVC ACTIONS ---------- //

                        endpoints.MapControllerRoute("auth_home_error", "home/error",
                            new {controller = "Home", action = "Error"});
                        endpoints.MapControllerRoute("auth_account_login", "account/login",
                            new {controller = "Account", action = "Login"});
                        endpoints.MapControllerRoute("auth_account_logout", "account/logout",
                            new {controller = "Account", action = "Logout"});
                        endpoints.MapControllerRoute("auth_account_callback", "account/callback",
                            new {controller = "Account", action = "Callback"});
                    });

                consoleLog.Info("Service configuration has been completed.");
            }
            catch (Exception ex)
            {
                consoleLog.Error("Failed to configure the service.", ex);

                // The failure is handed to the application state control with the flag set to
                // true. This catch does not rethrow, so Configure returns normally after
                // reporting.
                AsyncHelper.Run(async () =>
                {
                    var state = serviceProvider.GetService<IApplicationStateControl>();
                    await state.OnFailureAsync(ex, true);
                }); 
            }
        }

        private void ConfigureOdataRoutes(IApplicationBuilder appBuilder, IRouteBuilder routeBuilder)
        {
            // OData date and time values are interpreted and written in UTC.
            routeBuilder.SetTimeZoneInfo(TimeZoneInfo.Utc);
            // Two OData endpoints are registered: the administrative model under admin/v0 and the
            // general one under v0.
            routeBuilder.CustomMapODataServiceRoute(
                appBuilder.ApplicationServices,
                "odatadmin",
                "admin/v0");
            routeBuilder.CustomMapODataServiceRoute(
                appBuilder.ApplicationServices,
                "odata",
                "v0");

            // Enables the query options for the routes and caps $top at 1000 items per request.
            routeBuilder.Count().Filter().OrderBy().Expand().Select().Select().MaxTop(1000);
        }

        private void ConfigureJsonSesttings(MvcNewtonsoftJsonOptions options)
        {
            // Replaces the converter list rather than appending to it, so enums serialize as their
            // names.
            options.SerializerSettings.Converters = new List<JsonConverter>()
            {
                new StringEnumConverter()
            };
            options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            options.SerializerSettings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
            options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            options.SerializerSettings.ContractResolver = new DefaultContractResolver();
            // Makes JsonConvert calls elsewhere in the process use these same MVC serializer
            // settings. The delegate returns this settings instance, not a copy.
            JsonConvert.DefaultSettings = () => options.SerializerSettings;
        }

        private void LogConfigSettings()
        {
            // Walks the configuration tree recursively and logs each leaf with its full path.
            void PrintConfigSection(IConfigurationSection s)
            {
                // Leaf values are printed first. Sections with a null value are parents and are
                // recursed into afterwards, so nested keys follow their siblings.
                foreach (var section in s.GetChildren().Where(_ => _.Value != null))
                {
                    // A key that contains password, secret, token or apikey (any case) has its
                    // whole value masked. Otherwise only the part of the value after "password="
                    // is masked. For example, "Server=x;Password=abc;Timeout=5" logs as
                    // "Server=x;Password=********", because the mask runs to the end of the line.
                    var value = Regex.IsMatch(section.Key, "password|secret|token|apikey", RegexOptions.IgnoreCase)
                        ? "********"
                        : Regex.Replace(section.Value, @"(password=)[^\n]*", @"$1********", RegexOptions.IgnoreCase);
                    logger.Info($"{section.Path}: {value}");
                }

                foreach (var section in s.GetChildren().Where(_ => _.Value == null))
                {
                    PrintConfigSection(section);
                }
            }

            logger.Info("-------------- Configuration Settings --------------");
            foreach (var section in configuration.GetChildren())
            {
                PrintConfigSection(section);
            }
            logger.Info("-------------- End Configuration --------------");
        }
    }
}
