using System.Collections.Generic;
using System.Threading.Tasks;
using EnsureThat;
using Microsoft.Extensions.Primitives;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public static class ExternalRequestServiceExtension
    {
        /// <summary>
        /// Runs an action with the parameters and query options left out or named, the form the
        /// scheme services call it with.
        /// </summary>
        public static Task<object> ExecuteActionAsync(
            this IExternalRequestService requestService,
            IEnumerable<string> path,
            IDictionary<string, object> parameters = default,
            IDictionary<string, StringValues> customQueryOptions = default)
        {
            EnsureArg.IsNotNull(path);

            return requestService.ExecuteActionAsync(path, parameters, customQueryOptions);
        }
    }
}
