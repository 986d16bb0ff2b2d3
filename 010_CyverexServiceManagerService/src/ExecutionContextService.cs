/*
 * Tracks the execution context of the current asynchronous flow and keeps a registry of live
 * contexts by ID. The current context lives in an AsyncLocal, so it follows awaits and child
 * tasks, while the ID registry is a shared dictionary guarded by a lock. Every context built here
 * receives RemoveContext as a callback, which unregisters it and clears the current value. When no
 * context is set, or the set one is deallocated, Get falls back to a single global context tied to
 * application shutdown.
 */
namespace Cyverex.ServiceManager.Service;

using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.Extensions.Hosting;

public class ExecutionContextService : IExecutionContextService
{
    private readonly AsyncLocal<IExecutionContext> currentContext = new();
    /// <summary>
    /// Keys are case-insensitive, and GUID IDs are normalized before use, so differently formatted
    /// GUIDs share one entry.
    /// </summary>
    private readonly Dictionary<string, IExecutionContext> runtimeContexts = new Dictionary<string, IExecutionContext>(StringComparer.OrdinalIgnoreCase);

    private readonly IHostApplicationLifetime applicationLifetime;
    private readonly IFactory<IMessageLogger> messageLogger;
    private readonly ILog logger;
    /// <summary>
    /// Built once with no ID, so it is never in the registry, and Remove leaves it in place.
    /// </summary>
    private readonly ExecutionContext global;
    private readonly IFactory<IVariables> variablesFactory;

    public ExecutionContextService(IHostApplicationLifetime applicationLifetime, IFactory<IMessageLogger> messageLogger, IFactory<IVariables> variablesFactory, ILog logger)
    {
        this.applicationLifetime = applicationLifetime;
        this.messageLogger = messageLogger;
        this.variablesFactory = variablesFactory;
        this.logger = logger;

        var variables = variablesFactory.GetInstance();
        this.global = new ExecutionContext(this.RemoveContext, new ServiceMessages(logger, messageLogger), variables, new ServiceErrorHandler(logger, messageLogger), applicationLifetime.ApplicationStopping);
    }

    public IExecutionContext Set(string name, string id, bool external, CancellationToken token = default)
    {
        return this.Set(this.Create(name, id, external, token));
    }

    private IExecutionContext Set(IExecutionContext executionContext)
    {
        // The current value is replaced even when the registry insert below does not happen.
        this.currentContext.Value = executionContext;

        if (executionContext is not null && executionContext.Id is not null)
        {
            lock (this.runtimeContexts)
            {
                // TryAdd keeps the first context registered for an ID. A later context with the
                // same ID still becomes current but is not reachable through GetById.
                this.runtimeContexts.TryAdd(GetNormalizedContextId(executionContext.Id), executionContext);
            }
        }

        return executionContext;
    }

    public IExecutionContext Set(string name, IActionContext action)
    {
        return this.Set(new ExecutionContext(action, name, this.RemoveContext, new ServiceMessages(this.logger, this.messageLogger), action.CancellationToken, this.applicationLifetime.ApplicationStopping));
    }

    private ExecutionContext Create(string name, string id, bool external, CancellationToken token = default)
    {
        var variables = this.variablesFactory.GetInstance();

        return new ExecutionContext(id, name, external, this.RemoveContext, new ServiceMessages(this.logger, this.messageLogger), variables, new ServiceErrorHandler(this.logger, this.messageLogger), this.applicationLifetime.ApplicationStopping, token);
    }

    public IExecutionContext Get()
    {
        var current = this.currentContext.Value;

        return current is null || current is null || current.IsDeallocated ? this.global : current;
    }

    public IExecutionContext GetById(string ctxId)
    {
        lock (this.runtimeContexts)
        {
            this.runtimeContexts.TryGetValue(GetNormalizedContextId(ctxId), out var value);

            return value;
        }
    }

    public IEnumerable<IExecutionContext> GetAll()
    {
        lock (this.runtimeContexts)
        {
            // The snapshot is taken under the lock so callers enumerate a copy. Deallocated
            // entries are skipped here but stay in the dictionary until removed.
            return this.runtimeContexts.Values.Where(a => !a.IsDeallocated).ToArray();
        }
    }

    public void Remove()
    {
        var current = this.Get();
        if (current != this.global)
        {
            this.RemoveContext(current);
        }
    }

    private void RemoveContext(IExecutionContext context)
    {
        if (context is not null && context.Id is not null)
        {
            lock (this.runtimeContexts)
            {
                this.runtimeContexts.Remove(GetNormalizedContextId(context?.Id));
            }
        }

        // Clears the current value whichever context was removed. Passing null here means nothing
        // is added to the registry.
        this.Set(default(IExecutionContext));
    }

    private static string GetNormalizedContextId(string ctxId)
    {
        var normalizedId = ctxId;
        // Example: {6F9619FF-8B86-D011-B42D-00C04FC964FF} and 6f9619ff8b86d011b42d00c04fc964ff
        // both become 6f9619ff-8b86-d011-b42d-00c04fc964ff. IDs that are not GUIDs pass through
        // unchanged.
        if (ctxId is not null && Guid.TryParse(ctxId, out var guid))
        {
            normalizedId = guid.ToString();
        }

        return normalizedId;
    }
}
