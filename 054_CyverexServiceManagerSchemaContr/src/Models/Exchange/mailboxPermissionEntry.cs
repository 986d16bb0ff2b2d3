/*
 * Extends the Exchange permission entry, which already supplies the trustee, with inheritance and
 * deny flags, an inheritance type and a list of access rights.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Exchange
{
    public class mailboxPermissionEntry : exchangePermissionEntry
    {
        public bool isInherited
        {
            get { return GetMember<bool>("isInherited"); }
            set
            {
                SetMember(value, "isInherited");
            }
        }

        public bool deny
        {
            get { return GetMember<bool>("deny"); }
            set
            {
                SetMember(value, "deny");
            }
        }

        /// <summary>
        /// inheritanceType is free text, independent of the isInherited flag, and nothing in this
        /// class keeps the two consistent.
        /// </summary>
        public string inheritanceType
        {
            get { return GetMember<string>("inheritanceType"); }
            set
            {
                SetMember(value, "inheritanceType");
            }
        }

        /// <summary>
        /// Access rights are an array of strings rather than a typed set, stored whole under the
        /// key accessRights.
        /// </summary>
        public string[] accessRights
        {
            get { return GetMember<string[]>("accessRights"); }
            set
            {
                SetMember(value, "accessRights");
            }
        }
    }
}
