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
}
