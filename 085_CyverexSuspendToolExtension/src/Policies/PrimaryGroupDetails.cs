/*
 * Holds a primary group change as an old and a new security identifier and makes it
 * XML-serializable. XmlSerializer skips the SecurityIdentifier properties and writes each one
 * through a string property in SID text form. Description returns a fixed resource text.
 */
using System;
using System.Security.Principal;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    public class PrimaryGroupDetails
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object when it
        /// reads XML.
        /// </summary>
        public PrimaryGroupDetails()
        {
        }

        [XmlIgnore]
        public SecurityIdentifier OldPrimaryGroupSid { get; set; }

        [XmlIgnore]
        public SecurityIdentifier NewPrimaryGroupSid { get; set; }

        [XmlElement("OldPrimaryGrupSid")]
        public string OldPrimaryGroupSer
        {
            get
            {
                if (OldPrimaryGroupSid != null)
                    return OldPrimaryGroupSid.ToString();
                return null;
            }
            // A null string gives a null SID. Any other string must be valid SID text, or the
            // SecurityIdentifier constructor throws while the XML is read.
            set => OldPrimaryGroupSid = value == null ? null : new SecurityIdentifier(value);
        }

        [XmlElement("NewPrimaryGrupSid")]
        public string NewPrimaryGroupSer
        {
            get
            {
                if (NewPrimaryGroupSid != null)
                    return NewPrimaryGroupSid.ToString();
                return null;
            }
            set => NewPrimaryGroupSid = value == null ? null : new SecurityIdentifier(value);
        }

        public String Description
        {
            get { return Resources.PolicyDescription_GroupMembershipPolicy; }
        }
    }
}
