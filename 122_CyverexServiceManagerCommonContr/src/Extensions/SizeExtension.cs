using System.Globalization;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class SizeExtension
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>
    /// Formats a byte count for a reader with 1024 steps, for example 1536 gives "1.5 KB".
    /// </summary>
    public static string FormatSize(this long size)
    {
        double value = size;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return value.ToString(unit == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + Units[unit];
    }

    /// <summary>
    /// Reads back a size written by FormatSize, for example "1.5 KB" gives 1536; text that is no
    /// size gives 0.
    /// </summary>
    public static long ParseSize(this string text)
    {
        var parts = (text ?? string.Empty).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return 0;
        }

        int unit = parts.Length > 1 ? Array.FindIndex(Units, u => string.Equals(u, parts[1], StringComparison.OrdinalIgnoreCase)) : 0;
        return (long)(value * Math.Pow(1024, Math.Max(unit, 0)));
    }
}
