/*
 * Declares a service that creates execution contexts and stores, returns or removes one through
 * Set, Get and Remove.
 */
using System.Threading;

namespace Cyverex.ServiceManager.Common.Contracts
{
    public interface IExecutionContextService
    {
        /// <summary>
        /// Omitting token passes default, a token that never cancels.
        /// </summary>
        public IExecutionContext Create(string name, string id, bool external, CancellationToken token = default);

        public IExecutionContext Set(string name, string id, bool external, CancellationToken token = default);

        public void Set(IExecutionContext context);

        public IExecutionContext Get();

        public void Remove();
    }
}
