using EnsureThat;
using System;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Extensions
{
    /// <summary>
    /// Extension methods for <see cref="SearchResultAttributeCollection"/>.
    /// </summary>
    internal static class SearchResultEntryExtensions
    {
        /// <summary>
        /// Gets a <see cref="string"/> value.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns><see cref="string"/> value or <see langword="null"/>.</returns>
        internal static string GetStringValue(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsNotNullOrWhiteSpace(attributeName, nameof(attributeName));
            var attribute = attributes[attributeName];
            // When an attribute has several values, the last one is returned, not the first. A
            // missing attribute, a null value list or an empty value list all give null.
            return attribute?.GetValues(typeof(string))?.LastOrDefault() as string;
        }

        /// <summary>
        /// Gets a collection of <see cref="string"/> values.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns><see cref="string"/> collection or <see langword="null"/>.</returns>
        internal static string[] GetStringValues(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsNotNullOrWhiteSpace(attributeName, nameof(attributeName));
            var attribute = attributes[attributeName];
            if (attribute == null)
            {
                return null;
            }

            var values = attribute.GetValues(typeof(string));
            if (values == null)
            {
                return null;
            }

            // Keeps every value in the attribute's order. Entries that are not strings become null
            // rather than being removed.
            return values.Select(a => a as string).ToArray();
        }

        /// <summary>
        /// Gets a byte array value.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns>byte array value or <see langword="null"/>.</returns>
        internal static byte[] GetByteArrayValue(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsNotNullOrWhiteSpace(attributeName, nameof(attributeName));
            var attribute = attributes[attributeName];
            return attribute?.GetValues(typeof(byte[]))?.LastOrDefault() as byte[];
        }

        /// <summary>
        /// Gets a collection of byte arrays values.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns>byte arrays collection or <see langword="null"/>.</returns>
        internal static byte[][] GetByteArrayValues(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsNotNullOrWhiteSpace(attributeName, nameof(attributeName));
            var attribute = attributes[attributeName];
            if (attribute == null)
            {
                return null;
            }

            var values = attribute.GetValues(typeof(byte[]));
            if (values == null)
            {
                return null;
            }

            // Keeps every value in order. Entries that are not byte arrays become null elements.
            return values.Select(a => a as byte[]).ToArray();
        }

        /// <summary>
        /// Gets a <c>boolean</c> value.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns><c>boolean</c> value.</returns>
        internal static bool GetBoolValue(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            // Equivalent to the IsNotNullOrWhiteSpace guard used above, expressed through IsFalse.
            EnsureArg.IsFalse(string.IsNullOrWhiteSpace(attributeName), nameof(attributeName));
            // A missing or whitespace-only value gives false. Any other text goes through
            // bool.Parse, which accepts "TRUE"/"FALSE" in any case and throws FormatException for
            // anything else.
            var boolValue = attributes.GetStringValue(attributeName);
            return !string.IsNullOrWhiteSpace(boolValue) && bool.Parse(boolValue);
        }

        /// <summary>
        /// Gets a <see cref="Guid"/> value.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns>GUID value.</returns>
        internal static Guid GetGuidValue(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsFalse(string.IsNullOrWhiteSpace(attributeName), nameof(attributeName));
            var bytes = attributes.GetByteArrayValue(attributeName);
            // A missing attribute gives Guid.Empty rather than null, so callers cannot tell a
            // missing value from an all-zero identifier. A byte array whose length is not 16 makes
            // the Guid constructor throw.
            return bytes == null ? Guid.Empty : new Guid(bytes);
        }

        /// <summary>
        /// Gets a <see cref="DateTime"/> value.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns><see cref="DateTime"/> value or <see langword="null"/>.</returns>
        internal static DateTime? GetDateTimeValue(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsFalse(string.IsNullOrWhiteSpace(attributeName), nameof(attributeName));
            var attribute = attributes[attributeName];
            // A missing attribute and an unparsable timestamp both give null. The offset is
            // converted to UTC before the DateTime is returned.
            var dateTimeOffsetValue = attribute?.GetDateTimeOffsetGeneralizedValue();
            return dateTimeOffsetValue?.UtcDateTime;
        }

        /// <summary>
        /// Gets an <c>integer</c> value.
        /// </summary>
        /// <param name="attributes">Search result attributes.</param>
        /// <param name="attributeName">Attribute name.</param>
        /// <returns><c>integer</c> value or <see langword="null"/>.</returns>
        internal static int? GetIntValue(
            this SearchResultAttributeCollection attributes,
            string attributeName)
        {
            EnsureArg.IsNotNull(attributes, nameof(attributes));
            EnsureArg.IsFalse(string.IsNullOrWhiteSpace(attributeName), nameof(attributeName));
            var stringValue = attributes.GetStringValue(attributeName);
            // Only a missing value gives null. An empty or non-numeric string, or a value outside
            // the int range, makes int.Parse throw. Parsing uses the current culture.
            return stringValue == null ? (int?)null : int.Parse(stringValue);
        }

        /// <summary>
        /// Gets a <see cref="string"/> value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><see cref="string"/> value or <see langword="null"/>.</returns>
        internal static string GetStringValue(
            this DirectoryAttribute attribute)
        {
            // Unlike the collection overloads, the attribute itself must not be null; a null
            // attribute throws NullReferenceException here.
            return attribute.GetValues(typeof(string))?.LastOrDefault() as string;
        }

        /// <summary>
        /// Gets a collection of <see cref="string"/> values.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><see cref="string"/> collection or <see langword="null"/>.</returns>
        internal static string[] GetStringValues(
            this DirectoryAttribute attribute)
        {
            var values = attribute.GetValues(typeof(string));
            if (values == null)
            {
                return null;
            }

            return values.Select(a => a as string).ToArray();
        }

        /// <summary>
        /// Gets an <c>integer</c> value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><c>integer</c> value or <see langword="null"/>.</returns>
        internal static int? GetIntValue(
            this DirectoryAttribute attribute)
        {
            // Takes the last value. Missing gives null, but malformed or out-of-range text throws.
            var stringValue = attribute.GetValues(typeof(string))?.LastOrDefault() as string;
            return stringValue == null ? (int?)null : int.Parse(stringValue);
        }

        /// <summary>
        /// Gets a collection of <c>integer</c> values.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><c>integer</c> collection or <see langword="null"/>.</returns>
        internal static int[] GetIntValues(
            this DirectoryAttribute attribute)
        {
            var stringValues = attribute.GetValues(typeof(string))?.Select(a => a as string);
            // A single malformed value throws, so the whole call fails; nothing is skipped.
            return stringValues?.Select(str => int.Parse(str)).ToArray();
        }

        /// <summary>
        /// Gets a byte array value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns>byte array value or <see langword="null"/>.</returns>
        internal static byte[] GetBinaryValue(
            this DirectoryAttribute attribute)
        {
            return attribute.GetValues(typeof(byte[]))?.LastOrDefault() as byte[];
        }

        /// <summary>
        /// Gets a collection of byte arrays values.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns>byte arrays collection or <see langword="null"/>.</returns>
        internal static byte[][] GetBinaryValues(
            this DirectoryAttribute attribute)
        {
            var values = attribute.GetValues(typeof(byte[]));
            if (values == null)
            {
                return null;
            }

            return values.Select(a => a as byte[]).ToArray();
        }

        /// <summary>
        /// Gets a <see cref="Guid"/> value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns>GUID value.</returns>
        internal static Guid? GetGuidValue(
            this DirectoryAttribute attribute)
        {
            // A null or non-byte-array last value gives null here, unlike the collection overload,
            // which returns Guid.Empty. An array whose length is not 16 throws.
            return attribute.GetValues(typeof(byte[]))?.LastOrDefault() is byte[] bytes ? new Guid(bytes) : (Guid?)null;
        }

        /// <summary>
        /// Gets a <see cref="Guid"/> values.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns>GUID values.</returns>
        internal static Guid[] GetGuidValues(
            this DirectoryAttribute attribute)
        {
            var values = attribute.GetValues(typeof(byte[]))?.Select(a => a as byte[]);
            // A null element makes the Guid constructor throw, and so does an element whose length
            // is not 16.
            return values?.Select(a => new Guid(a)).ToArray();
        }

        /// <summary>
        /// Gets a <c>boolean</c> value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><c>boolean</c> value.</returns>
        internal static bool GetBoolValue(
            this DirectoryAttribute attribute)
        {
            var boolString = attribute.GetValues(typeof(string))?.LastOrDefault() as string;
            // Only a null value gives false. An empty string is passed to bool.Parse and throws,
            // unlike the collection overload, which treats whitespace as false.
            return boolString != null && bool.Parse(boolString);
        }

        /// <summary>
        /// Gets an <c>int64</c> value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><c>int64</c> value or <see langword="null"/>.</returns>
        internal static long? GetInt64Value(
            this DirectoryAttribute attribute)
        {
            var stringValue = attribute.GetValues(typeof(string))?.LastOrDefault() as string;
            // Like the int version, missing gives null, while bad text or overflow throws. The
            // parse is culture-sensitive.
            return stringValue == null ? (long?)null : long.Parse(stringValue);
        }

        /// <summary>
        /// Gets a collection of <c>int64</c> values.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><c>int64</c> collection or <see langword="null"/>.</returns>
        internal static long[] GetInt64Values(
            this DirectoryAttribute attribute)
        {
            var stringValues = attribute.GetValues(typeof(string))?.Select(a => a as string);
            // One unparsable value fails the whole array.
            return stringValues?.Select(str => long.Parse(str)).ToArray();
        }

        /// <summary>
        /// Parses the generalized-time form with a fixed ".0" fraction and a trailing 'Z', for
        /// example "20230415123045.0Z" becomes 2023-04-15 12:30:45. A value with any other fraction
        /// digit, an offset, or no fraction fails to parse and yields null instead of throwing.
        /// </summary>
        private static DateTimeOffset? TryParseDateTimeOffset(string value)
        {
            if (!string.IsNullOrEmpty(value) &&
                DateTimeOffset.TryParseExact(
                    value,
                    "yyyyMMddHHmmss.0Z",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var dateTimeOffsetValue))
            {
                return dateTimeOffsetValue;
            }

            return null;
        }

        /// <summary>
        /// Gets a <see cref="DateTimeOffset"/> value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><see cref="DateTimeOffset"/> value or <see langword="null"/>.</returns>
        internal static DateTimeOffset? GetDateTimeOffsetGeneralizedValue(
            this DirectoryAttribute attribute)
        {
            var value = attribute.GetValues(typeof(string))?.LastOrDefault() as string;
            // Missing and malformed values both give null, because the parser never throws.
            return TryParseDateTimeOffset(value);
        }

        /// <summary>
        /// Gets a collection of <see cref="DateTimeOffset"/> values.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns><see cref="DateTimeOffset"/> collection or <see langword="null"/>.</returns>
        internal static DateTimeOffset[] GetDateTimeOffsetGeneralizedValues(
            this DirectoryAttribute attribute)
        {
            var stringValues = attribute.GetValues(typeof(string))?.Select(a => a as string);
            // Values that fail to parse are dropped rather than kept as gaps, so the result can be
            // shorter than the attribute's value list. If no value parses, the result is an empty
            // array; it is null only when the attribute has no value list.
            return stringValues?
                .Select(str => TryParseDateTimeOffset(str))
                .Where(item => item != null)
                .Select(item => (DateTimeOffset)item)
                .ToArray();
        }

        /// <summary>
        /// Parses the two-digit-year UTC time form, for example "230415123045Z". The year is
        /// expanded by the invariant calendar's two-digit-year rule, so "23" becomes 2023.
        /// </summary>
        private static DateTimeOffset? TryParseUtcDateTimeOffset(string value)
        {
            if (!string.IsNullOrEmpty(value) &&
                DateTimeOffset.TryParseExact(
                    value,
                    "yyMMddHHmmssZ",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var dateTimeOffsetValue))
            {
                return dateTimeOffsetValue;
            }

            return null;
        }

        /// <summary>
        /// Gets a <see cref="DateTimeOffset"/> UTC value.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns>UTC <see cref="DateTimeOffset"/> value or <see langword="null"/>.</returns>
        internal static DateTimeOffset? GetDateTimeOffsetValue(
            this DirectoryAttribute attribute)
        {
            var value = attribute.GetValues(typeof(string))?.LastOrDefault() as string;
            // The null check duplicates the guard inside the parser, so an empty string still ends
            // up as null.
            return value != null ? TryParseUtcDateTimeOffset(value) : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Gets a collection of UTC <see cref="DateTimeOffset"/> values.
        /// </summary>
        /// <param name="attribute">Directory attribute.</param>
        /// <returns>UTC <see cref="DateTimeOffset"/> collection or <see langword="null"/>.</returns>
        internal static DateTimeOffset[] GetDateTimeOffsetValues(
            this DirectoryAttribute attribute)
        {
            var stringValues = attribute.GetValues(typeof(string))?.Select(a => a as string);
            // As with the generalized form, unparsable values are silently dropped, so positions
            // in the result do not line up with the attribute's values.
            return stringValues?
                .Select(str => TryParseUtcDateTimeOffset(str))
                .Where(item => item != null)
                .Select(item => (DateTimeOffset)item)
                .ToArray();
        }
    }
}
