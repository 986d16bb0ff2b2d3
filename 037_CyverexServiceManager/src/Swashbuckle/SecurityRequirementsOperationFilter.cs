/*
 * Marks controller actions that need authorization in the generated OpenAPI document. It gathers
 * AuthorizeAttribute instances from the action method and from its controller type. When any is
 * found, it adds 401 and 403 responses and a security requirement that points at the scheme with
 * id "myToken".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Swashbuckle
{
    internal sealed class SecurityRequirementsOperationFilter : IOperationFilter
    {
        #region Implementation of IOperationFilter

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var actionDescriptor = context.ApiDescription.ActionDescriptor as ControllerActionDescriptor;
            // Actions not backed by a controller method are left as generated.
            if (actionDescriptor == null)
                return;

            var methodInfo = actionDescriptor.MethodInfo;
            if (methodInfo == null)
                return;
            // Roles serve only to tell whether any attribute exists. A bare [Authorize] yields a
            // null role, which still makes the array non-empty, and roles never change the
            // requirement.
            var attrs =
                methodInfo.GetCustomAttributes(true).OfType<AuthorizeAttribute>()
                    .Concat(methodInfo.DeclaringType.GetCustomAttributes(true).OfType<AuthorizeAttribute>())
                    .Select(attr => attr.Roles)
                    .Distinct()
                    .ToArray();

            if (attrs.Any())
            {
                // Responses already declared for 401 or 403 are kept.
                if (!operation.Responses.ContainsKey("401"))
                    operation.Responses.Add("401", new OpenApiResponse { Description = "Unauthorized" });
                if (!operation.Responses.ContainsKey("403"))
                    operation.Responses.Add("403", new OpenApiResponse { Description = "Forbidden" });

                // This replaces any security list the operation already had. The empty list means
                // no scopes, and the reference resolves by id against the document's security
                // schemes.
                operation.Security = new List<OpenApiSecurityRequirement>
                  {
                    new OpenApiSecurityRequirement
                    {
                      {
                        new OpenApiSecurityScheme
                        {
                          Type = SecuritySchemeType.OAuth2,
                          UnresolvedReference = true,
                          Reference = new OpenApiReference { Id="myToken", Type = ReferenceType.SecurityScheme }
                        },
                        new List<string>()
                      }
                    }
                  };
            }

        }

        #endregion
    }
}
