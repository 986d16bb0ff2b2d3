using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Logging.Contracts;

namespace Cyverex.ServiceManager.Service
{
    /// <summary>
    /// Represents an execution context for a job, service, or external operation.
    /// Manages cancellation tokens, variables, error handling, and resource cleanup.
    /// Implements <see cref="IExecutionContext"/> and <see cref="IDisposable"/>.
    /// </summary>
    public class ExecutionContext : IExecutionContext, IDisposable
    {
        private CancellationTokenSource linkedSource;
        private List<CancellationToken> cancellationTokens = new List<CancellationToken>();
        private readonly IActionMessages messages;
        private readonly Action<IExecutionContext> cleanup;

        /// <summary>
        /// Initializes a new named execution context.
        /// </summary>
        /// <param name="id">Unique context identifier.</param>
        /// <param name="name">Human-readable context name.</param>
        /// <param name="external">Whether this is an external operation (not job or service).</param>
        /// <param name="cleanup">Action to invoke when the context is disposed.</param>
        /// <param name="messages">Interface for writing action messages and progress.</param>
        /// <param name="variables">Interface for storing and retrieving runtime variables.</param>
        /// <param name="errorHandler">Interface for handling and recording errors.</param>
        /// <param name="cancellationTokens">Optional array of cancellation tokens to link with this context.</param>
        public ExecutionContext(string id, string name, bool external, Action<IExecutionContext> cleanup, IActionMessages messages, IVariables variables, IErrorHandler errorHandler, params CancellationToken[] cancellationTokens)
        {
            this.Name = name;
            this.Id = id;
            this.Created = DateTime.UtcNow;
            this.IsExternal = external;
            this.Variables = variables;
            this.ErrorHandler = errorHandler;
            this.cleanup = cleanup;
            this.messages = messages;

            // Default tokens are dropped, so TokenCount and CanceledTokenNumber count only tokens
            // that can actually cancel.
            this.cancellationTokens.AddRange(cancellationTokens.Where(t => t != default));
            // With no tokens left, the linked source can still be cancelled only by disposal,
            // never by a caller.
            linkedSource = LinkTokens(this.cancellationTokens.ToArray());
        }

        /// <summary>
        /// Initializes a service-level global execution context.
        /// </summary>
        /// <param name="cleanup">Action to invoke when the context is disposed.</param>
        /// <param name="messages">Interface for writing action messages.</param>
        /// <param name="variables">Interface for storing and retrieving runtime variables.</param>
        /// <param name="errorHandler">Interface for handling and recording errors.</param>
        /// <param name="cancellationTokens">Optional array of cancellation tokens to link with this context.</param>
        public ExecutionContext(Action<IExecutionContext> cleanup, IActionMessages messages, IVariables variables, IErrorHandler errorHandler, params CancellationToken[] cancellationTokens)
        {
            this.Name = "Global";
            // The global context uses its name as its id.
            this.Id = Name;
            this.Created = DateTime.UtcNow;
            this.IsExternal = false;
            this.IsService = true;
            this.Variables = variables;
            this.ErrorHandler = errorHandler;
            this.cleanup = cleanup;
            this.messages = messages;

            this.cancellationTokens.AddRange(cancellationTokens.Where(t => t != default));
            linkedSource = LinkTokens(this.cancellationTokens.ToArray());
        }

        /// <summary>
        /// Initializes a new job-scoped execution context from an existing action context.
        /// </summary>
        /// <param name="actionContext">The action context to base this execution context on.</param>
        /// <param name="name">Human-readable name for this execution context.</param>
        /// <param name="cleanup">Action to invoke when the context is disposed.</param>
        /// <param name="messages">Interface for writing action messages and progress.</param>
        /// <param name="cancellationTokens">Optional array of cancellation tokens to link with this context.</param>
        public ExecutionContext(IActionContext actionContext, string name, Action<IExecutionContext> cleanup, IActionMessages messages, params CancellationToken[] cancellationTokens)
        {
            ActionContext = actionContext;
            this.Name = name;
            this.Id = actionContext.ActionId;
            this.Created = DateTime.UtcNow;
            IsExternal = false;
            IsJob = true;
            Variables = actionContext.RuntimeVariables;
            ErrorHandler = actionContext.ErrorHandler;
            this.cancellationTokens.AddRange(cancellationTokens.Where(t => t != default));
            this.cleanup = cleanup;
            this.messages = messages;
            // The linked source is built from the parameter, not the filtered list, so default
            // tokens are included here while TokenCount excludes them.
            linkedSource = LinkTokens(cancellationTokens);
        }

        /// <summary>
        /// Gets the interface for storing and retrieving runtime variables during execution.
        /// </summary>
        public IVariables Variables { get; }

        /// <summary>
        /// Gets the interface for handling and recording errors during execution.
        /// </summary>
        public IErrorHandler ErrorHandler { get; }

        /// <summary>
        /// Gets the action context this execution context is based on, if applicable.
        /// </summary>
        public IActionContext ActionContext { get; }

        /// <summary>
        /// Gets the interface for writing action messages and progress reports.
        /// </summary>
        public IActionMessages Messages => ActionContext?.Messages ?? messages;

        /// <summary>
        /// Gets the UTC timestamp when this execution context was created.
        /// </summary>
        public DateTime Created { get; }

        /// <summary>
        /// Gets the human-readable name of this execution context.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the unique identifier for this execution context.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Gets a value indicating whether this is an external operation (not a job or service).
        /// </summary>
        public bool IsExternal { get; }

        /// <summary>
        /// Gets a value indicating whether this is a service-level context.
        /// </summary>
        public bool IsService { get; }

        /// <summary>
        /// Gets a value indicating whether this is a job-scoped context.
        /// </summary>
        public bool IsJob { get; }

        /// <summary>
        /// Gets a value indicating whether this execution context has been disposed.
        /// </summary>
        public bool IsDeallocated => linkedSource == null;

        /// <summary>
        /// Gets the combined cancellation token for this execution context.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get
            {
                var test = IsDeallocated;
                // After disposal this returns CancellationToken.None, so disposed contexts never
                // report cancellation.
                var cancellationToken = linkedSource?.Token ?? CancellationToken.None;
                return cancellationToken;
            }
        }

        /// <summary>
        /// Gets the number of individual cancellation tokens linked to this context.
        /// </summary>
        public int TokenCount => cancellationTokens.Count;

        /// <summary>
        /// Gets the index of the first cancelled token, or -1 if none are cancelled.
        /// </summary>
        public int CanceledTokenNumber => cancellationTokens.FindIndex(a => a.IsCancellationRequested);

        /// <summary>
        /// Throws an exception if cancellation has been requested for this context.
        /// </summary>
        public void ThrowIfCancelled()
        {
            CancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Disposes of this execution context and invokes the cleanup action.
        /// </summary>
        public void Dispose()
        {
            // Cleanup runs before the source is disposed, so it can still read CancellationToken;
            // cleanup must not be null, and a second Dispose runs it again.
            cleanup(this);
            linkedSource?.Dispose();
            linkedSource = null;
        }

        // A linked source needs at least one token; with none, a plain source stands in for it.
        private static CancellationTokenSource LinkTokens(CancellationToken[] tokens) =>
            tokens.Length == 0 ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(tokens);
    }
}
