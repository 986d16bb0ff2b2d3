/*
 * Carries out the logging actions on the loggingSettings entity type. Before an action runs, the
 * stored logging settings are read at a fixed key. The action name then selects an ILoggingService
 * call, whose arguments come from request parameters with fallback values, and the policy marks
 * itself as the handler. After execution, effectiveActionAnnotations results are adjusted so that
 * the enable or disable annotation, chosen by the stored disabled flag, loses its toolbar
 * position.
 */
namespace Cyverex.ServiceManager.Logging.Policies;

using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using log4net;
using Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// The policy that handles the logging actions.
/// </summary>
[PolicyExport]
public sealed class LoggingActionsPolicy : Policy
{
  #region Fields

  // Runtime data
  private readonly IEdmEntityType loggingSettingType;

  // Constructor injected
  private readonly ILoggingService loggingService;
  private readonly IRequestService requestService;

  #endregion

  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="LoggingActionsPolicy"/> class.
  /// </summary>
  /// <param name="logger">The log4net logger instance.</param>
  /// <param name="schema">The schema.</param>
  /// <param name="loggingService">The logging service.</param>
  /// <param name="requestService">The request service.</param>
  public LoggingActionsPolicy(ILog logger, ISchema schema, ILoggingService loggingService, IRequestService requestService)
    : base(logger, PolicyType.Provider, BuiltinPolicyId.LoggingActions)
  {
    this.loggingService = loggingService;
    this.requestService = requestService;
    this.loggingSettingType = schema.GetEntityType("cyverex.graph.loggingSettings")!;
  }

  #endregion

  #region Methods

  /// <inheritdoc />
  public override async Task PreExecuteAsync(ActionRequest request)
  {
    // Only the entity type is checked here, not the path key, so every action on loggingSettings
    // continues.
    if (request.EntityType != this.loggingSettingType)
    {
      return;
    }

    // The stored settings are fetched before any action is matched. The sendLogs branch takes its
    // default address list from them.
    var settings = (await requestService.TryGetAsync(new[]
        {
          GraphPath.ServiceSettings,
          "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D"
        })
        .ConfigureAwait(false))!.ToDerivedType<loggingSettings>();

    if (request.Action == "enableLogging")
    {
      // A missing level parameter falls back to default(logLevel), and clearPreviousLogs defaults
      // to false.
      logLevel level = request.GetParameter(nameof(level), default(logLevel));
      bool clearPreviousLogs = request.GetParameter(nameof(clearPreviousLogs), false);

      await loggingService.EnableAsync(level, clearPreviousLogs).ConfigureAwait(false);
      request.SetHandlerId(Id);
    }
    else if (request.Action == "disableLogging")
    {
      bool sendToDaltator = request.GetParameter(nameof(sendToDaltator), false);
      string? supportTicketId = request.GetParameter(nameof(supportTicketId), default(string));
      string? comments = request.GetParameter(nameof(comments), default(string));

      await loggingService.DisableAsync(sendToDaltator, supportTicketId, comments).ConfigureAwait(false);
      request.SetHandlerId(Id);
    }
    else if (request.Action == "collectLogs")
    {
      // With no path parameter, null is passed to CollectAsync. clear defaults to true, unlike
      // clearPreviousLogs above.
      string? path = request.GetParameter(nameof(path),(string?)null);
      bool clear = request.GetParameter(nameof(clear), true);

      await loggingService.CollectAsync(path, clear).ConfigureAwait(false);
      request.SetHandlerId(Id);
    }
    else if (request.Action == "clearLogs")
    {
      await loggingService.ClearAsync().ConfigureAwait(false);
      request.SetHandlerId(Id);
    }
    else if (request.Action == "sendLogs")
    {
      var addresses = settings!.supportAddresses;
      var paramAddress = request.GetParameter("address",(string?)null);

      // A non-empty address parameter replaces the whole stored list with one entry. A missing or
      // empty one keeps supportAddresses.
      if (!string.IsNullOrEmpty(paramAddress))
      {
        addresses = new[] { paramAddress };
      }

      string? supportTicketId = request.GetParameter(nameof(supportTicketId),(string?)null);
      string? comments = request.GetParameter(nameof(comments),(string?)null);

      await loggingService.SendAsync(addresses, supportTicketId, comments).ConfigureAwait(false);
      request.SetHandlerId(Id);
    }
  }

  /// <inheritdoc />
  public override async Task PostExecuteAsync(ActionRequest request)
  {
    // Fires only for effectiveActionAnnotations on loggingSettings and reads the settings at the
    // logging settings key.
    if (request.EntityType == this.loggingSettingType && request.Action == "effectiveActionAnnotations")
    {
      var settings = await this.requestService.TryGetAsync(new[]
        {
          GraphPath.ServiceSettings,
          "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D"
        })
        .ConfigureAwait(false);

      this.OverrideAnnotations(request, settings!.ToDerivedType<loggingSettings>()!);
    }
  }

  /// <summary>
  /// Chooses disableLogging when the stored disabled flag is true and enableLogging otherwise,
  /// including when settings is null. It then removes that annotation's toolbar position term. A
  /// result that isn't a sequence of effectiveAnnotation is left alone.
  /// </summary>
  private void OverrideAnnotations(ActionRequest request, loggingSettings? settings)
  {
    if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> annotations)
    {
      return;
    }

    var id = (settings?.Get<bool>(nameof(loggingSettings.disabled)) ?? false) ? "cyverex.graph.disableLogging" : "cyverex.graph.enableLogging";
    var enableAnnotation = annotations.GetOperationAnnotation(id);

    enableAnnotation?.Remove(Schema.Contracts.Constants.ShortTerms.ActionToolbarPosition);
  }

  #endregion
}
