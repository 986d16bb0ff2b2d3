/*
 * Serves the runbook entity set through BaseRuleController and adds an execute action. Execute
 * finds one runbook by id when the key parses as a GUID, or otherwise by name, rejecting ambiguous
 * or missing matches, and then calls the provider's RunRule with the runbook's id.
 */
using System;
using System.Linq;
using System.Web.Http;

using Cyverex.Graph.Common.Diagnostics;

using Microsoft.AspNet.OData.Routing;

using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.Api.Graph.Contracts;

using Cyverex.Api.OData.Admin.Contracts.Model;

using Cyverex.Api.Graph.Contracts.Exceptions;

namespace Cyverex.Api.OData.Admin.Controllers
{
    [ODataRoutePrefix("runbooks")]
    public sealed class RunbooksController : BaseRuleController<runbook, IRunbookProvider>
    {
        public RunbooksController(IRunbookProvider provider) : base(provider)
        {
        }

        [HttpPost]
        [ODataRoute("{key}/execute")]
        public IHttpActionResult Execute(string key)
        {
            Log.TraceInformation("[Execute]<<");

            // The parameter check from the base controller runs first, before any lookup.
            EnsureParametersAreValid();

            runbook entity = null;
            // A GUID-shaped key is treated as an id; anything else is looked up as a runbook name.
            if (!Guid.TryParse(key, out var nKey))
            {
                var query = provider.GetByName(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(Request));
                // Several runbooks with the same name raise MultipleObjectsFoundException rather
                // than running an arbitrary one.
                if (query.Count() > 1)
                {
                    throw new MultipleObjectsFoundException(key);
                }

                entity = query.FirstOrDefault();
            }
            else
            {
                entity = provider.GetById(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(Request));
            }

            if (null == entity)
            {
                throw new ObjectNotFoundException(key);
            }

            // RunRule receives the resolved runbook's Id, so name and id keys end up on the same
            // call.
            var result = provider.RunRule(AuthInfo, entity.Id.ToString());

            Log.TraceInformation("[Execute]>>");

            return Ok(result);
        }
    }
}
