/*
 * Converts a DateTime to a DateTimeOffset, mapping DateTime.MinValue straight to
 * DateTimeOffset.MinValue.
 */
using System;

namespace Cyverex.Api.Core.Extensions
{
    internal static class DateTimeExtensions
    {
        internal static DateTimeOffset ToDateTimeOffset(this DateTime dt)
        {
            // MinValue is special-cased because implicitly converting it with a positive local
            // offset would fall below the representable UTC range and throw.
            return (dt == DateTime.MinValue) ? DateTimeOffset.MinValue : dt;
        }
    }
}
