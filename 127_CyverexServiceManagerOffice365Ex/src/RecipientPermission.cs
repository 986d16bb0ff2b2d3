/*
 * Exchange object for one recipient permission entry: trustee, access control type, rights and
 * inheritance, all stored through the inherited GetMember and SetMember. ToString puts them on one
 * line.
 */
namespace Cyverex.ServiceManager.Office365.Exchange.Contracts
{
    public class RecipientPermission : ExchangeObject
    {
        public string trustee
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string trusteeName
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string accessControlType
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public string[] accessRights
        {
            get { return GetMember<string[]>(); }
            set { SetMember(value); }
        }

        public bool isInherited
        {
            get { return GetMember<bool>(); }
            set { SetMember(value); }
        }

        public string inheritanceType
        {
            get { return GetMember<string>(); }
            set { SetMember(value); }
        }

        public override string ToString()
        {
            // Gives, for example, "Trustee: t1 Rights: SendAs InheritanceType: None IsInherited:
            // False"; accessRights must not be null, since string.Join throws on a null array.
            return $"Trustee: {trustee} Rights: {string.Join(',', accessRights)} InheritanceType: {inheritanceType} IsInherited: {isInherited}";
        }
    }
}
