/*
 * Serves the restricted-group entity set through BaseRuleController and adds an execute action.
 * Execute resolves the key to exactly one group, by id when the key parses as a GUID and otherwise
 * by name, and then asks the provider's RunGroup to run it by its id, returning whatever the
 * provider reports.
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
    [ODataRoutePrefix("restrictedGroups")]
    public sealed class RestrictedGroupsController : BaseRuleController<restrictedGroup, IRestrictedGroupProvider>
    {
        public RestrictedGroupsController(IRestrictedGroupProvider provider) : base(provider)
        {
        }

        [HttpPost]
        [ODataRoute("{key}/execute")]
        public IHttpActionResult Execute(string key)
        {
            Log.TraceInformation("[Execute]<<");

            // The base controller's parameter check runs before the group is looked up.
            EnsureParametersAreValid();

            restrictedGroup entity = null;
            // Only keys that parse as a GUID go to GetById; any other string, such as a group
            // name, goes to GetByName.
            if (!Guid.TryParse(key, out var nKey))
            {
                var query = provider.GetByName(AuthInfo, key, ExtractAdditionalRequestQueryOptions.Get(Request));
                // A name shared by several groups raises MultipleObjectsFoundException; no match
                // leaves entity null for the check below.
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

            // The provider is always given the entity's Id as a string, even when the caller
            // supplied a name.
            var result = provider.RunGroup(AuthInfo, entity.Id.ToString());

            Log.TraceInformation("[Execute]>>");

            return Ok(result);
        }
    }
}
