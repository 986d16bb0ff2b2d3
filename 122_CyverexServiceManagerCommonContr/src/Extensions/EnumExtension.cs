/*
 * Pairs the numeric values of two enum types by member name and lists an enum's values.
 */
using System.Collections;

namespace Cyverex.ServiceManager.Common.Contracts.Extensions;

public static class EnumExtension
{
    public static Dictionary<int, int> MapValues<L, R>()
    {
        var leftType = typeof(L);
        var rightType = typeof(R);
        return MapEnumValues(leftType, rightType);
    }

    public static Dictionary<int, int> MapEnumValues(this Type left, Type right)
    {
        var map = new Dictionary<int, int>();
        // Each left member's name is parsed in the right type, so Red=1 and Red=3 map 1 to 3;
        // names that don't parse are skipped, and the int unboxing expects int-based enums.
        foreach (var value in Enum.GetValues(left))
            if (Enum.TryParse(right, value.ToString(), out var rightValue))
                map[(int)value] = (int)rightValue!;
        return map;
    }

    public static IEnumerable<T> GetValues<T>()
    {
        return typeof(T).IsEnum ? Enum.GetValues(typeof(T)).Cast<T>() : Array.Empty<T>();
    }
}
