using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class TimeOfDayExtension
{
    /// <summary>
    /// Returns null when the text is not a time of day.
    /// </summary>
    public static TimeOfDay? TryParse(this string value)
    {
        return TimeOfDay.TryParse(value, out var result) ? result : null;
    }
}
