using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.PolicyManagerUI
{
    public partial class CommunicationMgr
    {
        /// <summary>
        /// GetParameterContent off the calling thread, for views that load a parameter's content while they stay
        /// responsive (the service principal's API permission status). The token stops it only before it starts:
        /// the service's call itself is not cancellable.
        /// </summary>
        public Task<string> GetParameterContentAsync(string parameterName, CancellationToken cancellationToken)
        {
            return Task.Run(() => GetParameterContent(parameterName), cancellationToken);
        }
    }
}
