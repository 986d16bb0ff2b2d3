/*
 * Turns a Windows event-log Event into an account-oriented entry. The constructor reads the
 * subject (initiator) and target fields by name and gathers the remaining event-data fields into
 * Properties. Subclasses call this constructor first and may then overwrite fields it set.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public abstract class AccountEventBase : EventLogEntry
    {
        /// <summary>
        /// Field names that have dedicated properties here or in subclasses, kept out of Properties
        /// so they are not repeated there.
        /// </summary>
        private static readonly HashSet<string> excluded = new HashSet<string>
        {
            "SubjectUserSid",
            "SubjectUserName",
            "SubjectDomainName",
            "SubjectLogonId",
            "TargetUserName",
            "TargetDomainName",
            "TargetUserSid",
            "TargetSid"
        };

        public AccountEventBase(Event evt)
            : base(evt)
        {
            InitiatorSid = evt.Get("SubjectUserSid");
            InitiatorName = evt.GetInitiatorName();
            LogonId = evt.Get("SubjectLogonId").ParseLong();
            TargetUserName = evt.Get("TargetUserName");
            TargetDomainName = evt.Get("TargetDomainName");
            TargetSid = evt.Get("TargetSid");
            // A field is kept only if it is not excluded and still has text after trimming dashes,
            // so values like "-" are dropped, as are null values; the stored value is the
            // untrimmed original.
            Properties = evt.EventData.Where(a => !excluded.Contains(a.Name) &&
                !string.IsNullOrWhiteSpace(a.Value?.Trim('-')))
                .Select(a => new keyValuePair
                {
                    name = a.Name,
                    value = a.Value
                })
                .ToList();
        }

        public string InitiatorSid { get; set; }
        public string InitiatorName { get; set; }
        public ulong LogonId { get; set; }
        public string TargetUserName { get; set; }
        public string TargetDomainName { get; set; }
        public string TargetSid { get; set; }
        /// <summary>
        /// Example: domain "CORP" and user "svc01" give "CORP\svc01"; with an empty domain the
        /// leading backslash is trimmed, giving "svc01".
        /// </summary>
        public virtual string TargetName { get { return (TargetDomainName + "\\" + TargetUserName).Trim('\\'); } }
        public List<keyValuePair> Properties { get; set; }
    }
}
