using System;
using System.Globalization;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions
{
    /// <summary>
    /// Conversions of attribute values read as objects.
    /// </summary>
    public static class ObjectExtension
    {
        /// <summary>
        /// The value converted to T, or defaultValue when it is null or cannot be converted (for
        /// example "abc" as an int).
        /// </summary>
        public static T CastOrDefault<T>(this object? value, T defaultValue)
        {
            if (value is T typed)
                return typed;
            try
            {
                return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return defaultValue;
            }
        }
    }
}
