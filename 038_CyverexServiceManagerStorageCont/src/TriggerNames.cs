/*
 * Trigger name constants. nameof makes each value match its field name.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public static class TriggerNames
{
    public const string OnAlertsDelete = nameof(OnAlertsDelete);
    public const string OnAlertsUpdate = nameof(OnAlertsUpdate);
}
