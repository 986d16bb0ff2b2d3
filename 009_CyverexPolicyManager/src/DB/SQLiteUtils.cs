/*
 * Formats dates, GUIDs and byte arrays as plain strings for SQLite statements.
 */
using System;

namespace Cyverex.PolicyManager.DB
{
    internal static class SQLiteUtils
    {
        /// <summary>
        /// Builds "year-MM-dd HH:mm:ss.fff" by hand. Month through second are zero-padded to two
        /// digits and milliseconds to three, so 45 ms becomes "045". The year is not padded. Years
        /// of 1 or below are replaced by a fixed year.
        /// </summary>
        public static string DateTimeSQLite(DateTime datetime)
        {
            string dateTimeFormat =
            string.Format("{0}-{1}-{2} {3}:{4}:{5}.{6}",
            (datetime.Year <= 1 ? 1111 : datetime.Year),
            datetime.Month.ToString("00"),
            datetime.Day.ToString("00"),
            datetime.Hour.ToString("00"),
            datetime.Minute.ToString("00"),
            datetime.Second.ToString("00"),
            datetime.Millisecond.ToString("000"));

            return dateTimeFormat;
        }

        /// <summary>
        /// Uses ToByteArray's byte order, not the order of Guid.ToString. Emits 32 uppercase hex
        /// digits with no separators.
        /// </summary>
        public static string GuidSQLite(Guid guid)
        {
            return BitConverter.ToString(guid.ToByteArray()).Replace("-", "");
        }

        public static string BlobSQLite(Byte[] blob)
        {
            return BitConverter.ToString(blob).Replace("-", "");  
        }
    }
}
