/*
 * LDAP attribute names kept as constants, so a lookup such as
 * Utility.GetStringAttribute(properties, ADAttributes.description) indexes a PropertyCollection by
 * the exact attribute name. Each value is the directory's own attribute name, and its spelling
 * must stay exact, since a misspelt string names a different attribute.
 */
namespace Cyverex.SuspendTool.Extension.AD
{
    public static class ADAttributes
    {
        public const string managedBy = "managedBy";
        public const string attributeSyntax = "attributeSyntax";
        public const string oMSyntax = "oMSyntax";
        public const string distinguishedName = "distinguishedName";
        public const string accountNameHistory = "accountNameHistory";
        public const string objectGUID = "objectGUID";
        public const string objectSid = "objectSid";
        public const string userAccountControl = "userAccountControl";
        public const string primaryGroupID = "primaryGroupID";
        public const string primaryGroupToken = "primaryGroupToken";
        public const string member = "member";
        public const string memberOf = "memberOf";
        public const string description = "description";
        public const string canonicalName = "canonicalName";
        public const string name = "name";
        public const string groupType = "groupType";
        /// <summary>
        /// pwdLastSet and accountExpires are 64-bit large integers; Utility.GetIntegerAttribute
        /// gives 0 for them unless the value is boxed as int, so IADsLargeInteger is the matching
        /// reader.
        /// </summary>
        public const string pwdLastSet = "pwdLastSet";
        public const string accountExpires = "accountExpires";
        public const string msExchHideFromAddressLists = "msExchHideFromAddressLists";
        public const string msExchMasterAccountSid = "msExchMasterAccountSid";
        public const string manager = "manager";
        public const string homeDirectory = "homeDirectory";
    }
}
