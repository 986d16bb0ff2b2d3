/*
 * XML record of a directory user that writes ObjectGuid as an Id attribute and DN as a Dn
 * attribute; Create copies both without checks.
 */
using System;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common.Suspend
{
    [Serializable]
    public class ExtSourceADUser
    {
        [XmlAttribute("Id")]
        public string ObjectGuid { get; set; }

        [XmlAttribute("Dn")]
        public string DN { get; set; }

        public static Common.Suspend.ExtSourceADUser Create(string id, string dn)
        {
            Suspend.ExtSourceADUser item = new Suspend.ExtSourceADUser();
            item.ObjectGuid = id;
            item.DN = dn;
            return item;
        }
    }
}
