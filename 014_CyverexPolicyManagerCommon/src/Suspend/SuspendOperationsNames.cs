/*
 * Holds a fixed set of string constants whose values each exactly equal their own identifiers,
 * grouped by an AD_ or MS365_ prefix plus two unprefixed entries, so code can refer to operation
 * names without repeating literals.
 */
namespace Cyverex.PolicyManager.Common.Suspend
{
    /// <summary>
    /// Because these are const fields, their values are copied into any referencing assembly at
    /// compile time, so renaming a value here only takes effect in callers after they are
    /// recompiled.
    /// </summary>
    public static class SuspendOperationsNames
    {
        /// <summary>
        /// Keep each value identical to its identifier; for example, AD_DisableADAccount holds
        /// "AD_DisableADAccount", and every entry follows this pattern.
        /// </summary>
        public const string AD_DisableADAccount = "AD_DisableADAccount";
        public const string AD_ChangePassword = "AD_ChangePassword";
        public const string AD_HideFromGAL = "AD_HideFromGAL";
        public const string AD_RenameObject = "AD_RenameObject";
        public const string AD_ModifyProperties = "AD_ModifyProperties";
        public const string AD_RemoveFromGroups = "AD_RemoveFromGroups";
        public const string AD_ChangePrimaryGroup = "AD_ChangePrimaryGroup";
        public const string AD_HomeFolderProcessing = "AD_HomeFolderProcessing";
        public const string AD_TransferSubordinates = "AD_TransferSubordinates";
        public const string AD_TransferGroupOwnership = "AD_TransferGroupOwnership";
        public const string AD_TransferSecondaryGroupOwnership = "AD_TransferSecondaryGroupOwnership";
        public const string AD_ChangeSecurityToDistribution = "AD_ChangeSecurityToDistribution";
        public const string AD_RemoveMembers = "AD_RemoveMembers";
        public const string AD_RemoveDelegationTrust = "AD_RemoveDelegationTrust";
        public const string AD_RelocateObject = "AD_RelocateObject";
        public const string AD_DeleteObject = "AD_DeleteObject";
        /// <summary>
        /// Several operation names appear under both prefixes, such as DeleteObject,
        /// RelocateObject, HideFromGAL, ModifyProperties, TransferSubordinates and
        /// RemoveFromGroups, so only the prefix tells the AD and MS365 variants apart.
        /// </summary>
        public const string MS365_DeleteObject = "MS365_DeleteObject";
        public const string MS365_RelocateObject = "MS365_RelocateObject";
        public const string MS365_PutOnLitigationHold = "MS365_PutOnLitigationHold";
        public const string MS365_ConvertToSharedMailbox = "MS365_ConvertToSharedMailbox";
        public const string MS365_RemoveReplaceLicense = "MS365_RemoveReplaceLicense";
        /// <summary>
        /// ScheduledTasks and CustomScript carry no AD_ or MS365_ prefix, unlike every other
        /// constant here.
        /// </summary>
        public const string ScheduledTasks = "ScheduledTasks";
        public const string CustomScript = "CustomScript";

        /// <summary>
        /// This second MS365 group shares no value with any other constant in the class, so a
        /// string comparison against one constant matches at most one of them.
        /// </summary>
        public const string MS365_MailboxConverted = "MS365_MailboxConverted";
        public const string MS365_PreventSignIn = "MS365_PreventSignIn";
        public const string MS365_AuthenticationMethodsAndSessions = "MS365_AuthenticationMethodsAndSessions";
        public const string MS365_HideFromGAL = "MS365_HideFromGAL";
        public const string MS365_ScramblePassword = "MS365_ScramblePassword";
        public const string MS365_TransferSubordinates = "MS365_TransferSubordinates";
        public const string MS365_ModifyProperties = "MS365_ModifyProperties";
        public const string MS365_SetForwardAddress = "MS365_SetForwardAddress";
        public const string MS365_ClearCalendarEvents = "MS365_ClearCalendarEvents";
        public const string MS365_DeleteInboxRules = "MS365_DeleteInboxRules";
        public const string MS365_EmailConnectivity = "MS365_EmailConnectivity";
        public const string MS365_RemoveSharedMailboxPermissions = "MS365_RemoveSharedMailboxPermissions";
        public const string MS365_DeleteRemoteDeviceData = "MS365_DeleteRemoteDeviceData";
        public const string MS365_AutoreplyMessage = "MS365_AutoreplyMessage";
        public const string MS365_OneDriveSettings = "MS365_OneDriveSettings";
        public const string MS365_RemoveFromGroups = "MS365_RemoveFromGroups";
        public const string MS365_GrantMailboxPermissions = "MS365_GrantMailboxPermissions";
    }
}
