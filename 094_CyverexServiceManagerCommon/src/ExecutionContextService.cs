/*
 * Tracks a current execution context per async flow, falling back to one global context tied to
 * application shutdown. Contexts from Create link ApplicationStopping with an optional caller
 * token and, when disposed, clear the current flow's context.
 */
using System.Threading;
using Cyverex.ServiceManager.Common.Contracts;
using Microsoft.Extensions.Hosting;

namespace Cyverex.ServiceManager.Common
{
    public class ExecutionContextService : IExecutionContextService
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own value; child flows inherit it, but a value set
        /// inside a child flow does not reach the parent.
        /// </summary>
        private readonly AsyncLocal<IExecutionContext> currentContext = new AsyncLocal<IExecutionContext>();
        private readonly IHostApplicationLifetime applicationLifetime;
        private readonly ExecutionContext @global;

        public ExecutionContextService(IHostApplicationLifetime applicationLifetime)
        {
            this.applicationLifetime = applicationLifetime;
            this.@global = new ExecutionContext("Global", "Global", false, this.Remove, applicationLifetime.ApplicationStopping);
        }

        public IExecutionContext Set(string name, string id, bool external, CancellationToken token = default)
        {
            return this.currentContext.Value = this.Create(name, id, external, token);
        }

        public void Set(IExecutionContext executionContext)
        {
            this.currentContext.Value = executionContext;
        }

        public IExecutionContext Create(string name, string id, bool external, CancellationToken token = default)
        {
            return new ExecutionContext(id, name, external, this.Remove, this.applicationLifetime.ApplicationStopping, token);
        }

        public IExecutionContext Get()
        {
            var current = this.currentContext.Value;
            // A missing or already disposed current context falls back to the global one, so Get
            // never returns null.
            return current == null || current == default || current.IsDeallocated ? @global : current;
        }

        public void Remove()
        {
            this.currentContext.Value = null;
        }
    }
}
