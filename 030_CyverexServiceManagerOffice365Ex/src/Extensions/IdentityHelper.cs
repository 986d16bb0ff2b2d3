/*
 * Builds exchangeRecipient values that describe what an identity refers to, and classifies raw
 * identity strings. Unmatched identities become placeholders named by the raw string, and the self
 * principal becomes a user link. Found or stored GraphObjects become recipients with a name, link
 * type and path built through PathHelper.
 */
using System;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;

namespace Cyverex.ServiceManager.Office365.Exchange.Extensions
{
    public static class IdentityHelper
    {
        #region Fields

        private const string SelfName = @"NT AUTHORITY\SELF";

        #endregion

        #region Internal methods

        /// <summary>
        /// Used when an identity cannot be matched: the raw string fills both id and name, with a
        /// fixed recipient link type and the literal path "undefined".
        /// </summary>
        internal static exchangeRecipient CreateUnresolvedRecipient(string identity)
        {
            var result = new exchangeRecipient()
            {
                id = identity,
                objectName = identity,
                linkType = "microsoft.exo.recipient",
                objectPath = "undefined",
            };
            return result;
        }

        /// <summary>
        /// Returns a user recipient only when the identity is the self principal and targetId
        /// parses as a GUID. For example, a null targetId or "not-a-guid" yields null, so callers
        /// must handle a null result.
        /// </summary>
        internal static exchangeRecipient CheckSelf(string tenantId, string identity, string targetId)
        {
            if (IsSelfIdentity(identity) && targetId != null && Guid.TryParse(targetId, out var _))
            {
                var result = new exchangeRecipient()
                {
                    id = identity,
                    objectName = identity,
                    linkType = "microsoft.graph.user",
                    objectPath = PathHelper.BuildUserPath(tenantId, targetId),
                };
                return result;
            }
            return null;
        }

        internal static bool IsSelfIdentity(this string identity)
        {
            return identity.Is(SelfName);
        }

        internal static bool IsSecurityIdentifier(this string identity)
        {
            try
            {
                // The S-1-5 prefix check filters first. The SecurityIdentifier constructor then
                // validates the full syntax, and any exception it throws is swallowed so the
                // method returns false.
                if (!string.IsNullOrEmpty(identity) && identity.StartsWith("S-1-5"))
                {
                    var _ = new System.Security.Principal.SecurityIdentifier(identity);
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Builds a recipient from a freshly found object. The name falls back from displayName to
        /// primarySmtpAddress to GetName.
        /// </summary>
        internal static exchangeRecipient CreateLiveRecipient(this GraphObject found)
        {
            var result = new exchangeRecipient()
            {
                id = found.GetId(),
                objectName = found.Get<string>("displayName", null) ?? found.Get<string>("primarySmtpAddress", null) ?? found.GetName()
            };

            var objType = found.GetObjectType();
            var recType = found.Get<string>("recipientType", null);
            if (!recType.IsEmpty())
            {
                result.recipientType = recType;

                // Group is checked before User, so a recipientType such as
                // "MailUniversalSecurityGroup" gives a group link and "UserMailbox" a user link. A
                // value containing neither leaves linkType unset.
                if (recType.Contains("Group"))
                {
                    result.linkType = "microsoft.graph.group";
                }
                else if (recType.Contains("User"))
                {
                    result.linkType = "microsoft.graph.user";
                }
            }
            else
            {
                result.linkType = objType;
            }

            if (objType == "microsoft.exo.recipient")
            {
                // A non-null whenSoftDeleted sends the path into the recycle bin instead of the
                // live recipient collection. Both paths use the managed-system id as the tenant
                // segment.
                var isDeleted = found.IsNotNullValue("whenSoftDeleted");
                result.objectPath = isDeleted ?
                        PathHelper.BuildDeletedRecipentPath(found.GetManagedSystemId(), result.id) :
                        PathHelper.BuildRecipientPath(found.GetManagedSystemId(), result.id);
            }
            else
            {
                result.objectPath = found.GetObjectPath();
            }

            return result;
        }

        /// <summary>
        /// Always links as a user. When the mailbox carries no object path, one is built under the
        /// tenant's exchange mailbox collection.
        /// </summary>
        internal static exchangeRecipient CreateRecipientFromMailbox(this GraphObject mailbox, string tenantId)
        {
            string id = mailbox.GetId();

            var result = new exchangeRecipient()
            {
                id = id,
                objectName = mailbox.Get<string>("displayName", null) ?? mailbox.Get<string>("primarySmtpAddress", null) ?? mailbox.GetName(),
                linkType = "microsoft.graph.user",
            };

            result.objectPath = mailbox.GetObjectPath() ?? PathHelper.BuildMbxPath(tenantId, id);
            return result;
        }

        /// <summary>
        /// Rebuilds a recipient from a stored object, preferring the original id and path over the
        /// current ones. The name tries the stored object name before the displayName chain.
        /// </summary>
        internal static exchangeRecipient CreateStoredRecipient(this GraphObject found)
        {
            var result = new exchangeRecipient
            {
                id = found.GetOriginalId(),
                objectName = found.GetObjectName() ?? found.Get<string>("displayName", null) ?? found.Get<string>("primarySmtpAddress", null) ?? found.GetName(),
                objectPath = found.GetOriginalPath() ?? found.GetObjectPath(),
                linkType = found.GetObjectType(),
            };

            var recType = found.Get<string>("recipientType", null);
            if (!recType.IsEmpty())
            {
                result.recipientType = recType;
            }

            return result;
        }

        #endregion
    }
}
