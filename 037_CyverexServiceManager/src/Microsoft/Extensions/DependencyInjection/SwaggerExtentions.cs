/*
 * Sets up Swagger (OpenAPI) generation for the service's Web API. ConfigureSwagger registers one
 * "v1" document named after the host application, request/response example filters, an OAuth2
 * password-flow "Bearer" security scheme and an operation filter for security requirements. During
 * that setup, LoadXmlComments finds the loaded assemblies that hold API controllers.
 * GetXmlComments reads each one's embedded XML documentation, so controller and model comments
 * appear in the generated API description.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Cyverex.ServiceManager.Common.Assembly;
using Cyverex.ServiceManager.Swashbuckle;
using Cyverex.ServiceManager.UIScheme.Api;

namespace Microsoft.Extensions.DependencyInjection;

public static class SwaggerExtentions
{
    public static IServiceCollection ConfigureSwagger(this IServiceCollection services, IConfiguration configuration, IWebHostEnvironment environment)
    {
        SwaggerGenServiceCollectionExtensions
            .AddSwaggerGen(services, c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = $"{environment.ApplicationName} API",
                    Version = "1.0.0",
                    Description = $"API documentation for {environment.ApplicationName}"
                });

                // Turns on the example filters. The example providers they use are registered on
                // the service collection further down, from the two controller assemblies.
                Swashbuckle.AspNetCore.Filters.SwaggerGenOptionsExtensions.ExampleFilters(c);

                // Runs while the SwaggerGen options are being configured, so it only sees
                // assemblies already loaded into the AppDomain at that moment.
                LoadXmlComments(c);

                // Bearer token authentication
                SwaggerGenOptionsExtensions.AddSecurityDefinition(c, "Bearer", new OpenApiSecurityScheme
                {
                    Type = SecuritySchemeType.OAuth2,
                    Flows = new OpenApiOAuthFlows
                    {
                        Password = new OpenApiOAuthFlow()
                    },
                    OpenIdConnectUrl = new Uri("/connect/token", UriKind.Relative)
                });

                SwaggerGenOptionsExtensions
                    .OperationFilter<SecurityRequirementsOperationFilter>(c);
            });

        // Registers the example providers found in the assembly of each named controller. If both
        // controllers live in one assembly, it is scanned twice.
        Swashbuckle.AspNetCore.Filters.ServiceCollectionExtensions
            .AddSwaggerExamplesFromAssemblyOf<GraphUISchemeController>(services);

        Swashbuckle.AspNetCore.Filters.ServiceCollectionExtensions
            .AddSwaggerExamplesFromAssemblyOf<UIThemesController>(services);

        return services;
    }

    static XPathDocument? GetXmlComments(Assembly assembly)
    {
        var name = assembly.FullName.Split(',').First();
        var doc = assembly.GetXml
        (
            $"{name}.Resources",
            $"{name}.XML"
        );

        // A null result means the assembly has no matching documentation resource. Callers then
        // skip it.
        if (doc is null)
        {
            return null;
        }

        var document = new System.Xml.XmlDocument();

        using (var reader = doc.CreateReader())
        {
            document.Load(reader);
        }

        return new XPathDocument(new System.Xml.XmlNodeReader(document));
    }

    static void LoadXmlComments(Swashbuckle.AspNetCore.SwaggerGen.SwaggerGenOptions c)
    {
        // Keeps only assemblies whose full name contains ".Api" and that define at least one
        // ControllerBase type. The GroupBy/First pair reduces the one-entry-per-controller results
        // to one entry per assembly.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(domainAssembly => domainAssembly.GetTypes(),
                (domainAssembly, assemblyType) => new
                {
                    domainAssembly,
                    assemblyType
                })
            .Where(a => a.domainAssembly.FullName.Contains(".Api") && typeof(ControllerBase).IsAssignableFrom(a.assemblyType))
            .Select(a => a.assemblyType)
            .Select(a => a.Assembly)
            .GroupBy(a => a)
            .Select(a => a.First())
            ;

        foreach (var assembly in assemblies)
        {
            // Failures are caught one assembly at a time, so unreadable documentation in one
            // assembly still lets the others' comments load.
            try
            {
                var doc = GetXmlComments(assembly);
                if (doc is not null)
                {
                    SwaggerGenOptionsExtensions
                        .IncludeXmlComments(c, () => doc);
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }
    }
}
