/*
 * Converts a directory service access event from the Windows event log. The constructor reads the
 * initiator fields, casts the numeric access mask to AdsRights flags, and parses the object type,
 * object id and listed property ids as GUIDs. ToString gives a one-line summary.
 */
using Cyverex.ServiceManager.Audit.Contracts.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Audit.Converters.WindowsEventLog
{
    public class DirectoryServiceAccessEvent : EventLogEntry
    {
        public DirectoryServiceAccessEvent()
        {

        }
        public DirectoryServiceAccessEvent(Event evt) : base(evt)
        {
            InitiatorSid = evt.Get("SubjectUserSid");
            InitiatorName = evt.GetInitiatorName();
            LogonId = evt.Get("SubjectLogonId").ParseLong();
            AccessMask = (AdsRights)evt.Get("AccessMask").ParseLong();
            ObjectType = evt.Get("ObjectType").ParseGuid();
            ObjectId = evt.Get("ObjectName").ParseGuid();
            // The field is split on both CR and LF, and each piece is stripped of tabs before
            // parsing. Results equal to Guid.Empty are left out, and a missing field leaves
            // Properties null rather than empty.
            Properties = evt.Get("Properties")?.Split('\r', '\n').Select(part => part.Trim('\t').ParseGuid()).Where(item => item != Guid.Empty).ToArray();
            // Percent signs are trimmed from both ends of each additional-info field; a missing
            // field stays null.
            AdditionalInfo1 = evt.Get("AdditionalInfo")?.Trim('%');
            AdditionalInfo2 = evt.Get("AdditionalInfo2")?.Trim('%');
        }

        public string InitiatorSid { get; set; }
        public string InitiatorName { get; set; }
        public ulong LogonId { get; set; }
        public AdsRights AccessMask { get; set; }
        public Guid ObjectType { get; set; }
        public Guid ObjectId { get; set; }
        public Guid[] Properties { get; set; }
        public string AdditionalInfo1 { get; set; }
        public string AdditionalInfo2 { get; set; }

        public override string Category => "Directory Service Access";

        public override string ToString()
        {
            return $"Initiator: {InitiatorName} ObjectId: {ObjectId} Mask: {AccessMask}";
        }
    }
}
