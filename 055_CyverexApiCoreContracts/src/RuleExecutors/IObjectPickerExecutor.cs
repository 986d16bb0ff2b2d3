using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Extensions;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.PolicyManager.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.Api.Core.Contracts.RuleExecutors
{
    /// <summary>
    /// Runs an object picker's query.
    /// </summary>
    public interface IObjectPickerExecutor
    {
        Task<IQueryable<queryResult>> PreviewAsync(AuthenticationInfo authInfo, PSQueryPolicyRule rule, string searchText, IEnumerable<nameValuePair> parameters, CancellationToken cancellationToken);
    }
}
