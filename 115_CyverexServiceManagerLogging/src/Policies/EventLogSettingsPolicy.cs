/*
 * Validates, applies and completes the event log settings stored at one fixed key. Requests on the
 * componentSettings or eventLogSettings entity type count only when their last path key equals
 * that key. Updates are checked per section (serviceSettings, changeSettings, alertSettings)
 * before they are written, and after an update ReconfigureAsync is called on the event log
 * service. The enableLogging and disableLogging actions go straight to that service. Reads fill in
 * missing sections and properties from the service defaults, and effective annotations are
 * adjusted from the stored disabled flag.
 */
namespace Cyverex.ServiceManager.Logging.Policies;

using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using log4net;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Microsoft.Extensions.Primitives;

/// <summary>
/// The policy that governs event log settings.
/// </summary>
[PolicyExport]
#pragma warning disable CA1506
public sealed class EventLogSettingsPolicy : Policy
#pragma warning restore CA1506
{
  #region Fields

  // Runtime data
  private readonly IEdmEntityType eventLogSettingType;
  /// <summary>
  /// IsEventLogSettingsRequest accepts both entity types, so a request on either type at the fixed
  /// key is treated as an event log settings request.
  /// </summary>
  private readonly IEdmEntityType componentSettingType;
  private readonly IRequestService requestService;
  // Constructor injected
  private readonly IEventLogService settingsService;

  #endregion

  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="EventLogSettingsPolicy"/> class.
  /// </summary>
  /// <param name="logger">The log4net logger instance.</param>
  /// <param name="schema">The schema.</param>
  /// <param name="settingsService">The event log service.</param>
  /// <param name="requestService">The request service.</param>
  public EventLogSettingsPolicy(ILog logger, ISchema schema, IEventLogService settingsService,
    IRequestService requestService)
    : base(logger, PolicyType.Provider, BuiltinPolicyId.EventLogSettings)
  {
    this.requestService = requestService;
    this.settingsService = settingsService;
    this.componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings")!;
    this.eventLogSettingType = schema.GetEntityType("cyverex.graph.eventLogSettings")!;
  }

  #endregion

  #region Methods

  /// <inheritdoc/>
  public override Task PreModifyAsync(ModifyRequest request)
  {
    // ensure this request is a config settings request
    if (IsEventLogSettingsRequest(request))
    {
      if (request is UpdateEntityRequest updateReq)
      {
        foreach (var kvp in updateReq.Item.Properties)
        {
          if (kvp.Key == "serviceSettings")
          {
            // The value is converted to serviceEventLogSettings only when it is a GraphObject. Any
            // other value becomes null, which VerifySettings rejects.
            var settings = (kvp.Value as GraphObject)?.ToDerivedType<serviceEventLogSettings>();

            VerifySettings(settings);

            // settings is non-null here because VerifySettings throws on null. Any level outside
            // the five named severities, for example a numeric value cast to severity, is
            // rejected.
            switch (settings!.level)
            {
              case severity.critical:
              case severity.error:
              case severity.warning:
              case severity.informational:
              case severity.debug:
                break;
              default:
                throw new BadRequestException(Errors.Logging_InvalidLoggingLevel);
            }
          }
          else if (kvp.Key == "changeSettings")
          {
            // Change and alert settings get only the null and size checks. No level check applies
            // to them.
            VerifySettings((kvp.Value as GraphObject)?.ToDerivedType<changeEventLogSettings>());
          }
          else if (kvp.Key == "alertSettings")
          {
            VerifySettings((kvp.Value as GraphObject)?.ToDerivedType<alertEventLogSettings>());
          }
        }
      }
    }

    return Task.CompletedTask;
  }

  /// <summary>
  /// Shared check for all three sections. It rejects null with a bare BadRequestException, then
  /// requires size to be from 1 to 4095 inclusive, so 0 and 4096 fail while 1 and 4095 pass.
  /// </summary>
  private static void VerifySettings(componentEventLogSettings? settings)
  {
    if (settings is null)
    {
      throw new BadRequestException();
    }

    if (settings.size < 1 || settings.size > 4095)
    {
      throw new BadRequestException(Errors.Logging_InvalidSize);
    }
  }

  /// <inheritdoc/>
  public override async Task PostModifyAsync(ModifyRequest request)
  {
    // Only updates trigger ReconfigureAsync. Other modify requests on the same entity pass through
    // without reconfiguration.
    if (IsEventLogSettingsRequest(request) && request is UpdateEntityRequest)
    {
      await this.settingsService.ReconfigureAsync().ConfigureAwait(false);
    }
  }

  /// <inheritdoc />
  public override async Task PreExecuteAsync(ActionRequest request)
  {
    if (!IsEventLogSettingsRequest(request))
    {
      return;
    }

    // Each recognized action calls the service and records this policy's Id as the handler. Any
    // other action name leaves the request untouched.
    if (request.Action == "enableLogging")
    {
      await settingsService.EnableAsync().ConfigureAwait(false);
      request.SetHandlerId(Id);
    }
    else if (request.Action == "disableLogging")
    {
      await settingsService.DisableAsync().ConfigureAwait(false);
      request.SetHandlerId(Id);
    }
  }

  /// <inheritdoc />
  public override async Task PostExecuteAsync(ActionRequest request)
  {
    // Reads the stored settings at the event log key and passes them as loggingSettings to
    // OverrideAnnotations, which picks the annotation to adjust from their disabled flag.
    if (IsEventLogSettingsRequest(request) && request.Action == "effectiveActionAnnotations")
    {
      var settings = await this.requestService.TryGetAsync(new[]
        {
          GraphPath.ServiceSettings,
          "1EA664A4-0B9F-4665-9372-F3C55EB01D72"
        })
        .ConfigureAwait(false);

      this.OverrideAnnotations(request, settings!.ToDerivedType<loggingSettings>()!);
    }
  }

  /// <inheritdoc/>
  public override Task PostGetAsync(GetObjectRequest request)
  {
    if (!IsEventLogSettingsRequest(request))
    {
      return Task.CompletedTask;
    }

    var settings = settingsService.GetDefaultSettings();
    var response = request.GetResponse();
    var item = response.Item;

    // Fills one named section from the service defaults. When the response lacks the section, the
    // whole default object is set. Otherwise only properties not yet set are copied, so stored
    // values win: a stored section with only level set gets every other default property added.
    void UpdateResponseWithDefaults(string name)
    {
      var itemSettings = item.Get(name) as GraphObject;
      var defaultSettings = settings.Get(name) as GraphObject;

      if (itemSettings is null)
      {
        item.Set(name, defaultSettings);
      }
      else
      {
        // defaultSettings is assumed present for each of the three names. Values already set on
        // itemSettings are never overwritten.
        foreach (var kvp in defaultSettings!.Properties.Where(kvp => !itemSettings.IsValueSet(kvp.Key)))
        {
          itemSettings.Set(kvp.Key, kvp.Value, true);
        }
      }
    }

    UpdateResponseWithDefaults("serviceSettings");
    UpdateResponseWithDefaults("changeSettings");
    UpdateResponseWithDefaults("alertSettings");

    return Task.CompletedTask;
  }

  private bool IsEventLogSettingsRequest(Request request)
  {
    // Both an accepted entity type and a last path key equal to the fixed id are required, so a
    // componentSettings request at another key is ignored here.
    return (request.EntityType == this.componentSettingType || request.EntityType == this.eventLogSettingType)
           && request.Path.LastKey!.IsIdEqual("1EA664A4-0B9F-4665-9372-F3C55EB01D72");
  }

  private void OverrideAnnotations(ActionRequest request, loggingSettings? settings)
  {
    // Returns without change when the action result is not a sequence of effectiveAnnotation.
    if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> annotations)
    {
      return;
    }

    // Null settings or an unset disabled flag count as enabled, so the enableLogging annotation is
    // chosen, while a true flag selects disableLogging. The chosen annotation loses its toolbar
    // position term, and nothing happens if it isn't found.
    var id = (settings?.Get<bool>(nameof(loggingSettings.disabled)) ?? false) ? "cyverex.graph.disableLogging" : "cyverex.graph.enableLogging";
    var enableAnnotation = annotations.GetOperationAnnotation(id);

    enableAnnotation?.Remove(Schema.Contracts.Constants.ShortTerms.ActionToolbarPosition);
  }

  #endregion
}
