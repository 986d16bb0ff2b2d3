/*
 * Lets an authorized caller run a SQL select text through IConfigDbProvider, in two forms on the
 * same runSQLSelect route. The GET form takes the query as an OData URI parameter and returns an
 * IQueryable paged at up to 10000 rows. The POST form reads it from an OData action body and
 * returns the result in 200 OK. Both trace entry and exit and call EnsureParametersAreValid before
 * querying.
 */
using System.Linq;
using System.Web.Http;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;
using Cyverex.Api.Graph.Contracts.Controllers;
using Cyverex.Api.Graph.Contracts.Filters;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Graph.Common.Diagnostics;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [GraphApiExceptionFilter]
    [Authorize]
    [ODataRoutePrefix("configDb")]
    public sealed class ConfigDbController : GraphApiController
    {
        private readonly IConfigDbProvider configDbProvider;

        public ConfigDbController(IConfigDbProvider configDbProvider)
        {
            this.configDbProvider = configDbProvider;
        }

        [HttpGet]
        [ODataRoute("runSQLSelect")]
        [CyverexEnableQuery(PageSize = 10000)]
        public IQueryable<sqlSelectResult> GetRunSQLSelect([FromODataUri] string query)
        {
            Log.TraceInformation("[GetRunSQLSelect]<<");
            EnsureParametersAreValid();

            var result = this.configDbProvider.QuerySql(AuthInfo, query);
            Log.TraceInformation("[GetRunSQLSelect]>>");
            return result;
        }

        [HttpPost]
        [ODataRoute("runSQLSelect")]
        public IHttpActionResult RunSQLSelect(ODataActionParameters parameters)
        {
            Log.TraceInformation("[RunSQLSelect]<<");
            EnsureParametersAreValid();
            // The null-conditional call turns a null "query" value into null, which the blank
            // check below then rejects.
            var query = parameters["query"]?.ToString();
            // Null, empty or whitespace-only text returns 400 without calling the provider. This
            // check exists only in the POST form.
            if (string.IsNullOrWhiteSpace(query))
            {
                Log.TraceWarning("Empty query");
                return BadRequest();
            }

            var result = this.configDbProvider.QuerySql(AuthInfo, query);
            Log.TraceInformation("[RunSQLSelect]>>");
            return Ok(result);
        }
    }
}
