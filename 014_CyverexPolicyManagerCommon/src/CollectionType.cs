/*
 * Holds short fixed string keys, one per kind of collected mailbox, usage or user data, so callers
 * share one spelling of each key.
 */
namespace Cyverex.PolicyManager.Common
{
    public static class CollectionType
    {
        /// <summary>
        /// These are static readonly fields, not const, so they are read at run time and cannot
        /// serve as switch case labels or attribute arguments.
        /// </summary>
        public static readonly string MailboxInfo = "MbxInfo";
        public static readonly string MailboxArchiveInfo = "MbxArchInfo";
        public static readonly string MailboxUsage = "MbxUsg";
        public static readonly string OneDriveUsage = "OneDriveUsg";
        public static readonly string PhoneUsage = "PhoneUsg";
        public static readonly string ProPlus = "ProPlus";
        public static readonly string ServiceUsage = "SvcUsg";
        public static readonly string SkypeUsage = "SkypeUsg";
        public static readonly string UserInfo = "UserInfo";
        public static readonly string M365AppUsage = "AppUsg";
        public static readonly string OneDriveActivityUserDetailUsage = "ODAUDUsg";
    }
}
