/*
 * Action result for a newly created entity. It sets the Location header to the entity's OData edit
 * link, or to its id link when no edit link is built. It then replies 204 when the client prefers
 * return=minimal, and 201 with the entity as the body otherwise.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Cyverex.ServiceManager.Configuration.Routing
{
    internal sealed class SimpleCreatedODataResult<T> : IActionResult
    {
        private readonly T entity;

        /// <summary>
        /// The entity must be an EdmEntityObject of entity kind, because link generation throws
        /// NotSupportedException for anything else.
        /// </summary>
        public SimpleCreatedODataResult(T entity)
        {
            this.entity = entity;
        }

        public async Task ExecuteResultAsync(ActionContext context)
        {
            var request = context.HttpContext.Request;
            var uri = OdataLinkGenerator.GenerateODataLink(request, entity, false);

            // The header is set before the inner result runs, because that result writes the
            // response and headers must be in place before the body starts.
            context.HttpContext.Response.Headers["Location"] = uri.ToString();
            var result = GetActionResult(request);
            await result.ExecuteResultAsync(context);
        }

        private IActionResult GetActionResult(HttpRequest request)
        {
            if (request.Headers.PrefersNoContent())
            {
                return new StatusCodeResult(StatusCodes.Status204NoContent);
            }

            return new ObjectResult(entity)
            {
                StatusCode = StatusCodes.Status201Created
            };
        }
    }
}
