/*
 * Parses the IssuedOn and Expiration strings of LicenseData as exact yyyy-MM-dd dates and returns
 * them in UTC, reporting failure through the bool instead of throwing.
 */
using System;
using System.Globalization;
using Cyverex.ServiceManager.Licensing.License;

namespace Cyverex.ServiceManager.Licensing.Extensions
{
    public static class LicenseDataExtension
    {
        private const string dateFormat = "yyyy-MM-dd";

        public static bool TryGetExpirationTime(this LicenseData data, out DateTime result)
        {
            return TryParseTime(data.Expiration, out result);
        }

        public static bool TryGetIssuedTime(this LicenseData data, out DateTime result)
        {
            return TryParseTime(data.IssuedOn, out result);
        }

        private static bool TryParseTime(string dateString, out DateTime result)
        {
            // AssumeLocal reads the date as local midnight, and ToUniversalTime then shifts it, so
            // at UTC+2 the result is 22:00 UTC on the previous day; null or other formats give
            // MinValue and false.
            if (dateString != null && DateTime.TryParseExact(dateString, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
            {
                result = result.ToUniversalTime();
                return true;
            }

            result = DateTime.MinValue;
            return false;
        }
    }
}
