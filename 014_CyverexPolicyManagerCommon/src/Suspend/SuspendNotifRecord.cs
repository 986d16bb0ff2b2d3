/*
 * Carries one notification: its event name, To, Cc and Bcc strings, an error flag and details. It
 * is a plain class with no JsonProperty attributes and no ValueJsonData base, so default
 * Newtonsoft naming would use the property names as they stand.
 */
namespace Cyverex.PolicyManager.Common.Suspend
{
    public class SuspendNotifRecord
    {
        public string EventName { get; set; }
        public string To
        {
            get;
            set;
        }
        public string Cc
        {
            get;
            set;
        }
        public string Bcc
        {
            get;
            set;
        }
        public bool IsError { get; set; }
        public string Details { get; set; }

        public static SuspendNotifRecord Create(bool isError, string eventName, string to, string cc, string bcc, string details)
        {
            return new SuspendNotifRecord { IsError = isError, To = to, Cc = cc, Bcc = bcc, Details = details, EventName = eventName };
        }
    }
}
