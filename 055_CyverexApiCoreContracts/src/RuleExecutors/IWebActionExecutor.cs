/*
 * Web action calls keyed by the action or command Guid and the view Guid, with selected ids passed
 * as one string. Parameters come as a string dictionary for GetAdditionalProperties but as a
 * resultItem for ExecuteCommand.
 */
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.Core.Contracts.RuleExecutors
{
    public interface IWebActionExecutor
    {
        IQueryable<resultItem> GetAdditionalProperties(AuthenticationInfo authInfo, Guid commandId, Guid viewId, string selectedIds, string gcManagedViewId, Dictionary<string, string> specifiedParameters);

        webActionResult ExecuteCommand(AuthenticationInfo authInfo, Guid actionId, Guid viewId, string selectedIds, resultItem specifiedParameters);
    }
}
