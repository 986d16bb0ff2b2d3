namespace Cyverex.ServiceManager.Statistics;

/// <summary>
/// Property names of change records and alerts that the statistics queries select, filter and
/// group by.
/// </summary>
internal static class PropertyNames
{
    internal const string id = nameof(id);
    internal const string changeType = nameof(changeType);
    internal const string severity = nameof(severity);
    internal const string createdDateTime = nameof(createdDateTime);
    internal const string createdDate = nameof(createdDate);
    internal const string property = nameof(property);
    internal const string timeZone = nameof(timeZone);
}
