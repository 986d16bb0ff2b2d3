/*
 * Runs a job action in a fixed order. Each public entry point reads the action's typed config from
 * the context, requires it to be non-null, logs the job and action ids, and then hands control to
 * a protected hook that subclasses override. Execution and verification failures are reported to
 * the context's messages, logged and rethrown. A failed condition check is only logged and treated
 * as "run the action". The verification result from the hook is then adjusted by the severities of
 * the messages collected on the context.
 */
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using EnsureThat;

namespace Cyverex.ServiceManager.Common.Jobs;
public abstract class JobActionBase<TConfig> : IJobActionImpl, IJobAction where TConfig : actionConfig
{
	/// <summary>
	/// Shared with subclasses so their hooks write to the same log as the base wrappers.
	/// </summary>
	protected readonly log4net.ILog logger;

	public JobActionBase(log4net.ILog logger) => this.logger = logger;
	protected abstract Task<actionResult> SafeExecuteAsync(TConfig config, IJobActionContext context);

	public async Task<actionResult> ExecuteAsync(IJobActionContext context)
	{
		var config = context.GetConfig<TConfig>();
		// A config that is missing, or that cannot be read as TConfig, throws here, before
		// anything is logged or executed.
		EnsureArg.IsNotNull(config);
		var jobId = context.JobContext.JobId;

		logger.Info($"Starting action {GetType().Name}. Job: {jobId} Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
		try
		{
			return await SafeExecuteAsync(config, context);
		}
		catch (Exception ex)
		{
			// The error is reported to the context before the exception is rethrown, so it is
			// recorded even though the caller still receives the exception.
			await context.Messages.ReportErrorAsync(Errors.GenericErrorMessage, ex.Message);
			logger.Error("Failed to perform action.", ex);
			throw;
		}
	}

	public virtual async Task<actionResult> VerifyAsync(IJobActionContext context)
	{
		var config = context.GetConfig<TConfig>();
		EnsureArg.IsNotNull(config);
		logger.Info($"Starting action verification {GetType().Name}. Job: {context.JobContext.JobId} Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
		try
		{
			var result = await SafeVerifyAsync(config, context);
			// A verification result that did not fail is passed through
			// UpdateVerifyExecutionResult, so collected messages can downgrade it.
			return UpdateVerifyExecutionResult(context, result);
		}
		catch (Exception ex)
		{
			await context.Messages.ReportVerificationtAsync(string.Format(Errors.GenericErrorMessage, ex.Message), severity.error);
			logger.Error("Failed to perform action verification.", ex);
			throw;
		}
	}

	/// <summary>
	/// By default verification succeeds, using a result allocated by the context.
	/// </summary>
	protected virtual Task<actionResult> SafeVerifyAsync(TConfig config, IJobActionContext context)
	{
		return Task.FromResult<actionResult>(context.AllocateResult<commonActionResult>(executionResult.success, true, false, null));
	}

	/// <summary>
	/// Returns false only when the hook returns false; an exception in the hook is swallowed and
	/// the action still runs.
	/// </summary>
	public async Task<bool> CheckExecuteConditionsAsync(IJobActionContext context)
	{
		var config = context.GetConfig<TConfig>();
		EnsureArg.IsNotNull(config);
		logger.Info($"Starting action verification {GetType().Name}. Job: {context.JobContext.JobId} Job: {context.JobContext.JobInstanceId} Action: {context.ActionId}");
		try
		{
			return await SafeCheckConditionsAsync(config, context);
		}
		catch (Exception ex)
		{
			logger.Error("Failed to perform action exec conditions.", ex);
			return true;
		}
	}

	protected virtual Task<bool> SafeCheckConditionsAsync(TConfig config, IJobActionContext context)
	{
		return Task.FromResult(true);
	}

	/// <summary>
	/// Error outranks warning, which outranks success. For example, messages of severity warning
	/// and error give failure, and warnings alone give warning.
	/// </summary>
	protected executionResult GetVerifyExecutionResult(IJobActionContext actionContext)
	{
		var result = executionResult.success;
		if (actionContext.VerificationMessages.Any())
		{
			if (actionContext.VerificationMessages.Any((executionMessage c) => c.severity == severity.error))
			{
				result = executionResult.failure;
			}
			else if (actionContext.VerificationMessages.Any((executionMessage c) => c.severity == severity.warning))
			{
				result = executionResult.warning;
			}
		}
		return result;
	}

	protected actionResult UpdateVerifyExecutionResult(IJobActionContext actionContext, actionResult actionResult)
	{
		// A failed or cancelled result from the hook is kept as is. Any other result is replaced,
		// so a warning returned by the hook becomes success when no messages were collected.
		if (actionResult.executionResult == Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionResult.failure || actionResult.executionResult == Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.executionResult.cancelled)
		{
			return actionResult;
		}
		actionResult.executionResult = GetVerifyExecutionResult(actionContext);
		return actionResult;
	}
}
