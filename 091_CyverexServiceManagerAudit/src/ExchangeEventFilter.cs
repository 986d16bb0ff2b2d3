/*
 * Decides whether an Exchange admin audit event should be dropped before further processing. An
 * event is excluded when it has no operation, when its user type is DcAdmin or System, when its
 * user id begins with the local system account name, or when its operation is in the
 * ignored-command set. Both command sets are static and built once, with case-insensitive
 * matching.
 */
using Cyverex.ServiceManager.Audit.Contracts;
using Cyverex.ServiceManager.Audit.Contracts.Unified;

namespace Cyverex.ServiceManager.Audit
{
    public class ExchangeEventFilter : IExchangeEventFilter
    {
        /// <summary>
        /// Built once per type and shared by every instance; matching ignores case, so
        /// "set-contact" and "Set-Contact" are treated the same.
        /// </summary>
        private static readonly HashSet<string> ignoredCommands = GetIgnoredCommands();
        private static readonly HashSet<string> knownCommands = GetKnownCommands();

        public ExchangeEventFilter()
        {
        }

        #region IExchangeEventFilter Members

        /// <summary>
        /// Checks run in a fixed order: missing operation, then user type, then user id, and only
        /// then the ignored-command lookup. Any earlier match returns true without reaching the
        /// set.
        /// </summary>
        public bool IsExcluded(ExchangeAdminEvent nativeEvent)
        {
            if (nativeEvent.Operation == null) return true;
            var excluded = nativeEvent.UserType == UserType.DcAdmin
                || nativeEvent.UserType == UserType.System;

            // The id check runs only when the user type did not already exclude the event and the
            // id is present. It is a case-insensitive prefix match, so "nt authority\system" also
            // counts.
            if (!excluded && nativeEvent.UserId != null)
                excluded = nativeEvent.UserId.StartsWith(
                    @"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase);
            // A caller already excluded by user type or id skips the command lookup; otherwise the
            // operation name alone decides the result.
            bool result = false;
            if (excluded) result = true;
            else result = ignoredCommands.Contains(nativeEvent.Operation);
            return result;
        }

        private static HashSet<string> GetIgnoredCommands()
        {
            // Operation names listed here are excluded for every caller, whatever the user type.
            return new HashSet<string>(new[]
            {
                "Update-RoleGroupMember",
                "New-AddressList",
                "New-AddressBookPolicy",
                "Set-TransportConfig",
                "Update-RoleGroupMember",
                "Set-UMMailboxPIN",
                "New-UMMailboxPolicy",
                "New-UMDialPlan",
                "New-UMAutoAttendant",
                "New-RoleAssignmentPolicy",
                "New-GlobalAddressList",
                "Set-ConditionalAccessPolicy",
                "Set-Contact",
                "Set-MailboxFolderPermission",
                "Set-MailContact",
                "New-SharingPolicy",
                "New-ManagementRoleAssignment"
            }, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive set of recipient, mailbox, group and permission cmdlet names, built
        /// once when the type is first used.
        /// </summary>
        private static HashSet<string> GetKnownCommands()
        {
            return new HashSet<string>(new[]
            {
                "Add-DistributionGroupMember",
                "Remove-DistributionGroupMember",
                "Update-DistributionGroupMember",
                "Set-Mailbox",
                "Set-CASMailbox",
                "Set-UMMailbox",
                "Set-CalendarProcessing",
                "Disable-Mailbox",
                "Enable-Mailbox",
                "Disable-UMMailbox",
                "Enable-UMMailbox",
                "Remove-MailboxPermission",
                "Add-MailboxPermission",
                "Remove-RecipientPermission",
                "Add-RecipientPermission",
                "Set-User",
                "Set-MailUser",
                "New-MailUser",
                "Set-UnifiedGroup",
                "Set-DistributionGroup",
                "Set-Group",
                "Set-DynamicDistributionGroup",
                "New-DistributionGroup",
                "New-DynamicDistributionGroup",
                "Remove-DistributionGroup",
                "Remove-UnifiedGroup",
                "Remove-UnifiedGroupLinks",
                "Add-UnifiedGroupLinks",
                "New-Mailbox",
                "Undo-SoftDeletedMailbox",
                "Remove-Mailbox"
            }, StringComparer.OrdinalIgnoreCase);
        }
    }
}
#endregion
