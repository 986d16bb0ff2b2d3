using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Notifications.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Alerting;

/// <summary>
///   Publishes alert lifecycle events to the notification service so that UI
///   clients and external subscribers can react to alert creation, updates, and deletions.
/// </summary>
public class AlertNotificationService : IAlertNotificationService
{
  private readonly ILog logger;
  private readonly INotificationService notificationService;
  private readonly Lazy<NotificationSource> source;

  /// <summary>
  ///   Initializes a new instance of the <see cref="AlertNotificationService" /> class.
  /// </summary>
  /// <param name="logger">Logger instance.</param>
  /// <param name="sources">Notification source registry used to resolve the alert source.</param>
  /// <param name="notificationService">Underlying notification service.</param>
  public AlertNotificationService (
    ILog logger,
    INotificationSources sources,
    INotificationService notificationService)
  {
    this.logger = logger;
    this.notificationService = notificationService;
    // The source is looked up eagerly here; Lazy only wraps the already-resolved value, so an
    // unknown "alert" source surfaces at construction.
    source = new Lazy<NotificationSource> (sources.Get ("alert"));
  }

  /// <inheritdoc />
  public Task OnCreateAsync (GraphObject alert, string ownerId)
  {
    // An empty alert object produces no event at all rather than an empty notification.
    return alert.IsEmpty () ? Task.CompletedTask : SendAsync (NotificationAction.Add, alert, ownerId);
  }

  /// <inheritdoc />
  public Task OnUpdateAsync (GraphObject alert, string alertId, string ownerId)
  {
    if (alert.IsEmpty ())
    {
      return Task.CompletedTask;
    }

    // The id is written onto the caller's object, so the update payload carries the id even when
    // the patch body lacked it.
    alert.SetId (alertId);
    return SendAsync (NotificationAction.Modify, alert, ownerId);
  }

  /// <inheritdoc />
  public Task OnDeleteAsync (string alertId, string ownerId)
  {
    // A delete event carries only the id, since the alert body is no longer available.
    var obj = new GraphObject ();
    obj.SetId (alertId);
    return SendAsync (NotificationAction.Remove, obj, ownerId);
  }

  private async Task SendAsync (NotificationAction action, GraphObject body, string ownerId)
  {
    await notificationService.OnEventAsync (action, source.Value, body.Properties, ownerId);
  }
}
