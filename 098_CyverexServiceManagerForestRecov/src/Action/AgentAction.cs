/*
 * Serves as the base for job actions that run commands through a managed host's agent. Subclasses
 * implement ExecuteAsync and may override the one-argument VerifyAsync. During a verification run,
 * CheckExecuteConditionsAsync uses reflection to decide whether verification should run. Helpers
 * resolve the configured host or its agent through the request service and throw NotFoundException
 * when the path or object is missing. Commands are forwarded to the agent task service, and
 * verification messages are reported against the configured action target.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup;
using log4net;
using System.Reflection;

namespace Cyverex.ServiceManager.ForestRecovery.Action
{
  public abstract class AgentAction(log4net.ILog logger, IAgentTaskService agentTaskService, IRequestService requestService) : IJobAction
  {
    protected log4net.ILog Logger { get; } = logger;

    protected IRequestService RequestService { get; } = requestService;

    protected IAgentTaskService AgentService => agentTaskService;

    public abstract Task<actionResult> ExecuteAsync(IJobActionContext context);

    /// <summary>
    /// The default marks the action as an idle run with a success result, so a subclass that does
    /// not override this reports success without checking anything.
    /// </summary>
    public virtual Task<actionResult> VerifyAsync(IJobActionContext context) => Task.FromResult((actionResult)new commonActionResult()
                                                                                {
                                                                                  id = context.ActionId,
                                                                                  executionResult = executionResult.success,
                                                                                  idleRun = true,
                                                                                  name = context.Name
                                                                                });

    /// <summary>
    /// This overload ignores its arguments and finishes at once. The reflection filter never
    /// selects it, because the filter needs a virtual method with exactly one IJobActionContext
    /// parameter.
    /// </summary>
    public Task VerifyAsync(IJobActionContext context, int d) => Task.CompletedTask;

    public virtual Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
    {
      // Outside verification the method falls through to the final true, so execution is always
      // allowed.
      if (context.Verification)
      {
        var config = context.GetConfig<agentActionConfig>();

        // A null config passes this check and goes on to the reflection test.
        if (config is not null && config.managedHost is null)
        {
          Logger.Warn($"Skipping action {config.name} verification - managed host is not configured");

          return Task.FromResult(false);
        }

        // FamANDAssem (2) or'ed with Family (4) gives 6, the same value as Public, so the mask
        // matches public virtual methods. After an override, GetMethods lists the overriding
        // version with its own DeclaringType.
        var methods = GetType()
                     .GetMethods()
                     .Where(a => a.Name == nameof(VerifyAsync) && a.Attributes.HasFlag(MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual) && a.GetParameters().Length == 1 && a.GetParameters().All(p => p.ParameterType == typeof(IJobActionContext))).ToArray();

        // If zero or several matches are found, this branch is skipped and the method returns
        // true.
        if (methods.Length == 1)
        {
          // This returns false, skipping verification, when the only match is still AgentAction's
          // default. It returns true when any derived class overrides VerifyAsync.
          return Task.FromResult(methods.FirstOrDefault()?.DeclaringType != typeof(AgentAction));
        }
      }

      return Task.FromResult(true);
    }

    protected Task<agent> GetAgentAsync(IJobActionContext context)
    {
      var config = context.GetConfig<agentActionConfig>();

      // If managedHost is null, the overload below throws NotFoundException.
      return GetAgentAsync(config.managedHost);
    }

    protected async Task<agent> GetAgentAsync(softLink managedHost)
    {
      var path = managedHost?.objectPath;

      if (string.IsNullOrEmpty(path))
      {
        throw new NotFoundException();
      }

      // The agent is read from the "agent" child of the host's object path, not from the host
      // object itself.
      var agent = await RequestService.TryGetAsync<agent>(GraphPath.Build(path, "agent"));

      if (agent is null)
      {
        throw new NotFoundException();
      }

      return agent;
    }

    protected async Task<managedHost> GetHostAsync(IJobActionContext context)
    {
      var config = context.GetConfig<agentActionConfig>();

      var path = config?.managedHost?.objectPath;

      if (string.IsNullOrEmpty(path))
      {
        throw new NotFoundException();
      }

      // Unlike GetAgentAsync, the host object is read directly at the configured object path.
      var host = await RequestService.TryGetAsync<managedHost>(path);

      if (host is null)
      {
        throw new NotFoundException();
      }

      return host;
    }

    /// <summary>
    /// Only the context and command are passed on, and the agent task service resolves the rest.
    /// </summary>
    protected Task<T> ExecuteCommandAsync<T>(IJobActionContext agenActionContext, agentCommand command)
      where T : agentActionResult, new()
      => agentTaskService.ExecuteCommandAsync<T>(agenActionContext, command);

    /// <summary>
    /// Timeouts and the target host are supplied by the caller instead of being taken from the
    /// context.
    /// </summary>
    protected Task<T> ExecuteCommandAsync<T>(IJobActionContext context,
                                             int? startTimeout,
                                             int? executionTimeout,
                                             softLink managedHost,
                                             agentCommand command)
      where T : agentActionResult, new()
      => agentTaskService.ExecuteCommandAsync<T>(context, startTimeout, executionTimeout, managedHost, command);

    protected async Task ReportVerificationAsync(IJobActionContext agenActionContext, severity severity, string messageTemplate, params object[] args)
    {
      // SafeFormat fills the template with the arguments. The message is then reported under the
      // config's actionTarget.
      var messageText = messageTemplate.SafeFormat(args);
      var config = agenActionContext.GetConfig<agentActionConfig>();

      await agenActionContext.ReportVerificationtAsync(messageText, severity, config.actionTarget);
    }

    protected async Task ReportVerificationCommandResultAsync(IJobActionContext agenActionContext, agentCommandResult commandResult)
    {
      // NOTE: We are using distinct errors because Any job executor can add duplicates. 
      //       It is allowed to add errors that might have been caused by data sync problems
      //       since Any will eventually always process all records and no errors will be collected in scope of one execution.
      if (commandResult is not null)
      {
        if (commandResult.errors?.Any() == true)
        {
          // For each distinct message text, only the first entry is kept. Every error is reported
          // before any warning.
          var errors = commandResult.errors.DistinctBy(a => a.message);

          foreach (var error in errors)
          {
            await ReportVerificationAsync(agenActionContext, severity.error, error.message);
          }
        }

        if (commandResult.warnings?.Any() == true)
        {
          // Warnings are reduced by message text in the same way and reported with warning
          // severity.
          var warnings = commandResult.warnings.DistinctBy(a => a.message);

          foreach (var warning in warnings)
          {
            await ReportVerificationAsync(agenActionContext, severity.warning, warning.message);
          }
        }
      }
    }
  }
}
