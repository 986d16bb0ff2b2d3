using System;
using System.Runtime.CompilerServices;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    internal static class EventUtilExtensions
    {
        internal static string GetInitiatorName(this Event evt)
        {
            string initiator = evt.Get("SubjectUserName");
            // A missing name or the "-" placeholder falls back to the subject SID, then to
            // "Unknown".
            if (string.IsNullOrEmpty(initiator) || initiator == "-")
                return evt.Get("SubjectUserSid") ?? "Unknown";
            var DomainName = evt.Get("SubjectDomainName");

            if (string.IsNullOrEmpty(DomainName))
                return initiator;
            // Example: domain CORP and user alice give CORP\alice.
            return DomainName + "\\" + initiator;
        }
        internal static EventLogEntry CreateEventInstance(this Event evt, Type targetType)
        {
            try
            {
                if (targetType != null)
                {
                    // Needs a public constructor taking one Event; a null type, any thrown error,
                    // or a type not derived from EventLogEntry yields null.
                    return Activator.CreateInstance(targetType, new object[] { evt }) as EventLogEntry;
                }
            }
            catch
            {                
            }
            return default;

        }
        internal static Guid ParseGuid(this string eventValue)
        {
            if (string.IsNullOrEmpty(eventValue))
                return Guid.Empty;
            //%%SYSTEM = {00000000-0000-0000-0000-000000000000}
            eventValue = eventValue.Trim('%');
            // A failed parse leaves Guid.Empty, so empty and malformed input return the same
            // value.
            Guid.TryParse(eventValue, out Guid result);
            return result;
        }

        internal static ulong ParseLong(this string eventValue)
        {
            ulong result = 0;
            if (string.IsNullOrEmpty(eventValue))
                return result;
            // Example: "0x1A" parses as hex to 26, while "26" parses as decimal to 26; unparseable
            // text gives 0.
            if (eventValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                ulong.TryParse(eventValue.Substring("0x".Length), System.Globalization.NumberStyles.HexNumber, null, out result);
            else
                ulong.TryParse(eventValue, out result);
            return result;
        }
    }

}
