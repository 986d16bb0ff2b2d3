/*
 * Records action messages for the service. Every message text is written to the log4net logger
 * first; messages that go on to CreateMessageAsync are then handed to a message logger fetched
 * from the factory on each call. The severities of those messages are remembered, so
 * HasSeverityAsync can tell whether, for example, any error was reported. The last created message
 * is kept to skip exact repeats in UpdateMessageAsync and in unforced saves. Failures of the
 * message logger are swallowed and show up only as a null result.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service
{
  public class ServiceMessages : IActionMessages
  {
    /// <summary>
    /// The last message CreateMessageAsync returned; later calls compare only its text.
    /// </summary>
    private executionMessage lastMessage;
    private readonly ILog logger;
    private readonly IFactory<IMessageLogger> messageLogger;
    /// <summary>
    /// CreateMessageAsync adds the severity before logging, so it counts even when the logger then
    /// throws; LogEventAsync adds only the severity of a message that was returned.
    /// </summary>
    private readonly HashSet<severity> reportedSeverities = new HashSet<severity> ();

    public ServiceMessages(ILog logger, IFactory<IMessageLogger> messageLogger)
    {
      this.logger = logger;
      this.messageLogger = messageLogger;
    }

    /// <summary>
    /// The template is filled through SafeFormat, and each template overload goes through the
    /// four-argument ReportAsync into SaveMessageAsync with force set to true.
    /// </summary>
    public Task<executionMessage> ReportAsync(string messageTemplate, params object[] args)
    {
      return this.ReportAsync(messageTemplate.SafeFormat(args), severity.informational, null, null);
    }

    public Task<executionMessage> ReportAsync(GraphObject target, string messageTemplate, params object[] args)
    {
      return this.ReportAsync(messageTemplate.SafeFormat(args), severity.informational, null, target);
    }

    public Task<executionMessage> ReportErrorAsync(string messageTemplate, params object[] args)
    {
      return this.ReportAsync(messageTemplate.SafeFormat(args), severity.error, null, null);
    }

    public Task<executionMessage> ReportErrorAsync(GraphObject target, string messageTemplate, params object[] args)
    {
      return this.ReportAsync(messageTemplate.SafeFormat(args), severity.error, null, target);
    }

    public Task<executionMessage> ReportWarningAsync(string messageTemplate, params object[] args)
    {
      return this.ReportAsync(messageTemplate.SafeFormat(args), severity.warning, null, null);
    }

    public Task<executionMessage> ReportWarningAsync(GraphObject target, string messageTemplate, params object[] args)
    {
      return this.ReportAsync(messageTemplate.SafeFormat(args), severity.warning, null, target);
    }

    public Task<executionMessage> ReportAsync(string message, severity severity = severity.informational, objectCategory[] categories = null, GraphObject target = null)
    {
      return this.SaveMessageAsync(message, severity, null, target, true);
    }

    public Task<executionMessage> ReportVerificationtAsync(string message, severity severity, GraphObject target)
    {
      return this.SaveMessageAsync(message, severity, null, target, true);
    }

    public Task<bool> HasSeverityAsync(severity severity)
    {
      return Task.FromResult(this.reportedSeverities.Contains(severity));
    }

    /// <summary>
    /// The text is always written to log4net; when it equals the last created message's text, null
    /// is returned and no update happens.
    /// </summary>
    public async Task<executionMessage> UpdateMessageAsync(string messageId, string message, DateTime? creationTime = null)
    {
      this.logger.Info(message);
      var lastDetails = this.lastMessage;
      if (lastDetails != null && lastDetails.message == message)
        return null;
      return await this.messageLogger.GetInstance().UpdateMessageAsync(messageId, message, creationTime);
    }

    /// <summary>
    /// With force true the duplicate check is skipped. lastMessage changes only when a message was
    /// created, so after a failed log the previous message is still the one compared.
    /// </summary>
    internal async Task<executionMessage> SaveMessageAsync(string message, severity severity, objectCategory[] categories, GraphObject target, bool force)
    {
      this.logger.Info(message);
      var lastDetails = this.lastMessage;
      if (force == false && lastDetails != null && lastDetails.message == message)
        return null;
      var details = await this.CreateMessageAsync(message, severity, categories, target);
      if (details != null)
        this.lastMessage = details;
      return details;
    }

    /// <summary>
    /// A null message returns null and leaves the recorded severities unchanged.
    /// </summary>
    public async Task<executionMessage> CreateMessageAsync(string message, severity severity, objectCategory[] categories, GraphObject target)
    {
      if (message == null)
        return null;
      try
      {
        this.reportedSeverities.Add(severity);
        // Any exception from getting the logger or logging returns null instead of propagating.
        return await this.messageLogger.GetInstance().LogMessageAsync(null, null, null, target, severity, categories, null, null, message);
      }
      catch
      {
        return null;
      }
    }

    public Task<executionMessage> SaveMessageAsync(string message, severity severity, GraphObject target)
    {
      return this.SaveMessageAsync(message, severity, null, target, true);
    }

    public Task<bool> IsLevelEnabledAsync(severity severity)
    {
      return this.messageLogger.GetInstance().IsLevelEnabledAsync(severity);
    }

    /// <summary>
    /// The severity comes from the logged result, not from the caller; a null result or an
    /// exception leaves the recorded severities unchanged.
    /// </summary>
    public async Task<executionMessage> LogEventAsync(GraphObject host, GraphObject target, EventLogId eventId, keyValuePair[] parameters, executionError[] errors, params object[] messageArgs)
    {
      try
      {
        var message = await this.messageLogger.GetInstance().LogMessageAsync(null, null, host, target, eventId, parameters, errors, messageArgs);
        if (message != null)
          this.reportedSeverities.Add(message.severity);
        return message;
      }
      catch
      {
        return null;
      }
    }
  }
}
