/*
 * Provides equality checks for Exchange permission entries and recipients. Each IsEqual variant
 * first treats the same reference, including two nulls, as equal and a single null as unequal,
 * then compares fields. Mailbox-entry comparison adds its own fields on top of the common trustee
 * check. Access-right arrays are compared as unordered, case-insensitive collections.
 */
using System;
using System.Linq;

namespace Cyverex.ServiceManager.Office365.Exchange.Extensions
{
    public static class PermissionExtension
    {
        #region Internal methods

        internal static bool IsEqual(
                this Contracts.MailboxPermission left, Contracts.MailboxPermission right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            // Users compare ordinally, so case matters. Access rights are split on ", " first, so
            // ["FullAccess, ReadPermission"] and ["ReadPermission", "FullAccess"] both become two
            // entries and compare equal. A null accessRights equals only another null.
            if (left.deny == right.deny &&
                left.isInherited == right.isInherited &&
                StringComparer.Ordinal.Equals(left.user, right.user))
            {
                return AreEqual(
                    left.accessRights?.SelectMany(a => a.Split(", ")).ToArray(),
                    right.accessRights?.SelectMany(a => a.Split(", ")).ToArray());
            }

            return false;
        }

        internal static bool IsEqual(
                this Contracts.RecipientPermission left, Contracts.RecipientPermission right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            // Only the trustee is compared, ordinally and case-sensitively.
            return StringComparer.Ordinal.Equals(left.trustee, right.trustee);
        }

        internal static bool IsEqual(
                this Schema.Contracts.Models.Exchange.exchangeRecipient left,
                Schema.Contracts.Models.Exchange.exchangeRecipient right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            // Ids compare case-insensitively. If either id is missing, objectName is compared
            // instead, so an unresolved placeholder can still match by name.
            if (left.id is null || right.id is null)
            {
                return StringComparer.OrdinalIgnoreCase.Equals(left.objectName, right.objectName);
            }

            return StringComparer.OrdinalIgnoreCase.Equals(left.id, right.id);
        }

        internal static bool IsCommonEntryEqual(
                this Schema.Contracts.Models.Exchange.exchangePermissionEntry left,
                Schema.Contracts.Models.Exchange.exchangePermissionEntry right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            return left.trustee.IsEqual(right.trustee);
        }

        internal static bool IsMbxEntryEqual(
                this Schema.Contracts.Models.Exchange.mailboxPermissionEntry left,
                Schema.Contracts.Models.Exchange.mailboxPermissionEntry right)
        {
            if (!left.IsCommonEntryEqual(right))
            {
                return false;
            }

            // On top of the trustee match, deny, isInherited, inheritanceType and the access
            // rights must all agree.
            return
                left.deny == right.deny &&
                left.isInherited == right.isInherited &&
                left.inheritanceType == right.inheritanceType &&
                AreEqual(left.accessRights, right.accessRights);
        }
        #endregion

        #region Private methods

        private static bool AreEqual(string[] left, string[] right)
        {
            if (left == right)
            {
                return true;
            }

            if (left == null || right == null)
            {
                return false;
            }

            // Length is checked before sorting, so duplicates count: ["A","A","B"] and
            // ["A","B","B"] pass this check but differ after sorting.
            if (left.Length != right.Length)
            {
                return false;
            }

            // Both arrays are sorted in place, so the caller's arrays are reordered. Through
            // IsMbxEntryEqual this reorders the entries' own accessRights.
            Array.Sort(left, StringComparer.OrdinalIgnoreCase);
            Array.Sort(right, StringComparer.OrdinalIgnoreCase);

            return left.SequenceEqual(right, StringComparer.OrdinalIgnoreCase);
        }

        #endregion
    }
}
