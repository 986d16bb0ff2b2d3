/*
 * Base class for the agent's workflow actions. It holds the logger, a cancellation token and flags
 * the runner can set, and gives subclasses helpers that move synchronous work onto the thread pool
 * under that token.
 */
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using log4net;
using System.Threading;

namespace Cyverex.Agent.ForestRecovery
{
    public abstract class AgentAction : IAgentAction
    {
        /// <summary>
        /// This constructor leaves _log null, so a subclass built through it cannot log.
        /// </summary>
        protected AgentAction()
        { }

        protected AgentAction(ILog logger)
        {
            _log = logger;
        }

        public abstract AgentOp AgentOp { get; }

        public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

        public virtual IEnumerable<string> ArgumentNames => new string[0];

        public abstract string Name { get; }

        public bool ShouldSave { get; set; }

        public bool Stop { get; set; }

        protected ILog _log
        {
            get;
        }

        public abstract Task<ActionResult> InvokeAsync(IWorkflowContext parameters, IOperationContext context);

        /// <summary>
        /// If the token is already cancelled when the work is scheduled, the returned task is
        /// cancelled and the delegate never runs.
        /// </summary>
        protected Task InvokeActionAsync(Action action)
        {
            return Task.Run(action, CancellationToken);
        }

        protected Task<T> InvokeFuncAsync<T>(Func<T> function)
        {
            return Task.Run(function, CancellationToken);
        }
    }
}
