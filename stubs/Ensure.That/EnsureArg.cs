// Stand-in for the Ensure.That package (not served by any registry here): the argument checks the code calls,
// in the namespaces it imports (EnsureThat, Ensure.That, Ensure_That). Each check really checks and throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EnsureThat
{
    public class EnsureOptions
    {
    }

    public abstract class EnsureArg
    {
        public static T IsNotNull<T>(T value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (value == null)
                throw new ArgumentNullException(paramName, "Value can not be null.");
            return value;
        }

        public static string IsNotNullOrEmpty(string value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            IsNotNull(value, paramName);
            return IsNotEmpty(value, paramName);
        }

        public static T IsNotNullOrEmpty<T>(T value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null) where T : class, IEnumerable
        {
            IsNotNull(value, paramName);
            return HasItems(value, paramName);
        }

        public static string IsNotNullOrWhiteSpace(string value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            IsNotNull(value, paramName);
            return IsNotEmptyOrWhiteSpace(value, paramName);
        }

        public static string IsNotEmptyOrWhiteSpace(string value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (value != null && string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Empty or whitespace string is not allowed.", paramName);
            return value;
        }

        public static string IsNotEmpty(string value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (value != null && value.Length == 0)
                throw new ArgumentException("Empty string is not allowed.", paramName);
            return value;
        }

        public static Guid IsNotEmpty(Guid value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (value == Guid.Empty)
                throw new ArgumentException("Empty Guid is not allowed.", paramName);
            return value;
        }

        public static T HasItems<T>(T value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null) where T : class, IEnumerable
        {
            IsNotNull(value, paramName);
            if (!value.Cast<object>().Any())
                throw new ArgumentException("Empty collection is not allowed.", paramName);
            return value;
        }

        public static bool IsTrue(bool value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (!value)
                throw new ArgumentException("Expected an expression that evaluates to true.", paramName);
            return value;
        }

        public static bool IsFalse(bool value, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (value)
                throw new ArgumentException("Expected an expression that evaluates to false.", paramName);
            return value;
        }

        public static T Is<T>(T value, T expected, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (!EqualityComparer<T>.Default.Equals(value, expected))
                throw new ArgumentException($"Value '{value}' is not '{expected}'.", paramName);
            return value;
        }

        public static T IsNot<T>(T value, T notExpected, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null)
        {
            if (EqualityComparer<T>.Default.Equals(value, notExpected))
                throw new ArgumentException($"Value '{value}' is not allowed.", paramName);
            return value;
        }

        public static T IsLte<T>(T value, T limit, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null) where T : IComparable<T>
        {
            if (value.CompareTo(limit) > 0)
                throw new ArgumentOutOfRangeException(paramName, value, $"Value '{value}' is not lower than or equal to limit '{limit}'.");
            return value;
        }

        public static T IsInRange<T>(T value, T min, T max, string paramName = null, Func<EnsureOptions, EnsureOptions> optsFn = null) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
                throw new ArgumentOutOfRangeException(paramName, value, $"Value '{value}' is not in range {min} - {max}.");
            return value;
        }
    }

}

namespace Ensure
{
    // `Ensure.Any` as the code writes it: the top-level namespace Ensure hides a class of that name.
    public static class Any
    {
        public static T IsNotNull<T>(T value, string paramName = null) => EnsureThat.EnsureArg.IsNotNull(value, paramName);
    }
}

namespace Ensure.That
{
    public abstract class EnsureArg : EnsureThat.EnsureArg
    {
    }

    public static class Ensure
    {
    }
}

namespace Ensure_That
{
    public abstract class EnsureArg : EnsureThat.EnsureArg
    {
    }
}
