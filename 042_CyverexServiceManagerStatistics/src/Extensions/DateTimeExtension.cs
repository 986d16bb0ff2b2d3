/*
 * Cuts times down to the minute or the hour, and tests whether a timeline item's period lies in a
 * half-open window.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Statistics;
using System;

namespace Cyverex.ServiceManager.Statistics.Extensions
{
   internal static class DateTimeExtension
   {
      public static DateTime MinutesRound(this DateTime dateTime)
      {
         // This takes the date parts as they are and labels the result UTC whatever the input's
         // Kind, without converting. For example, 10:37:45 becomes 10:37:00.
         return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0, DateTimeKind.Utc);
      }

      public static DateTime HoursRound(this DateTime dateTime)
      {
         return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0, DateTimeKind.Utc);
      }

      public static bool IsInTimeFrame(this timeLineStatsItem reportItem, DateTime fromTime, TimeSpan upperOffset)
      {
         if (reportItem == null)
         {
            return false;
         }

         // The window is half-open. With fromTime 10:00 and an offset of one hour, 10:00 is inside
         // and 11:00 is not.
         return reportItem.periodTime >= fromTime && reportItem.periodTime < fromTime + upperOffset;
      }
   }
}
