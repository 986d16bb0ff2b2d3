/*
 * Converts Exchange permission data into the schema's MailboxPermission and RecipientPermission
 * objects and into on-behalf trustee strings. Each conversion starts from the trustee object and
 * gives null, or an empty string for on-behalf, when the trustee is not a GraphObject. GetTargetId
 * decides between the trustee's id and its name, and the mailbox, full-access and recipient
 * conversions all use it. The class keeps no state, so one instance can be shared.
 */
namespace Cyverex.ServiceManager.Office365.Exchange
{
    using Cyverex.ServiceManager.Common.Contracts;
    using Cyverex.ServiceManager.Office365.Exchange.Contracts;
    using Cyverex.ServiceManager.Office365.Exchange.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Models;
    using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// permission converter
    /// </summary>
    /// <seealso cref="Cyverex.ServiceManager.Office365.Exchange.Contracts.IPermissionConverter" />
    public class PermissionConverter : IPermissionConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PermissionConverter" /> class.
        /// </summary>
        public PermissionConverter()
        {
        }

        /// <inheritdoc />
        public MailboxPermission ConvertMbxPermissions(
            GraphObject graphPerms)
        {
            if (graphPerms == null)
            {
                return null;
            }

            // A trustee value of any type other than GraphObject is treated as missing.
            var trustee = graphPerms.Get("trustee") as GraphObject;
            if (trustee == null)
            {
                return null;
            }

            // Missing fields default to not denied, an empty inheritance type and not inherited.
            // All access rights are joined into one array element, for example
            // ["FullAccess","ReadPermission"] becomes ["FullAccess, ReadPermission"], and no
            // rights give an empty array.
            return new MailboxPermission
            {
                deny = graphPerms.Get<bool>("deny", false),
                userName = trustee.GetObjectName(),
                inheritanceType = graphPerms.Get<string>("inheritanceType", string.Empty),
                isInherited = graphPerms.Get<bool>("isInherited", false),
                accessRights = graphPerms
                    .Get<IEnumerable<string>>("accessRights", null) is IEnumerable<string> rights
                    ? new[] { string.Join(", ", rights.Select(p => p.ToString())) }
                    : Array.Empty<string>(),
                user = this.GetTargetId(trustee),
            };
        }

        /// <inheritdoc />
        public MailboxPermission ConvertFullAccessPermissions(
            exchangePermissionEntry fullAccessEntry)
        {
            if (fullAccessEntry == null)
            {
                return null;
            }

            // A full-access entry always maps to an allowed, non-inherited "All" permission with
            // the single right FullAccess. A null trustee gives a null userName and a null user
            // id.
            return new MailboxPermission
            {
                deny = false,
                userName = fullAccessEntry.trustee?.objectName,
                inheritanceType = "All",
                isInherited = false,
                accessRights = new[] { mailboxRights.FullAccess.ToString() },
                user = GetTargetId(fullAccessEntry.trustee),
            };
        }

        /// <inheritdoc />
        public RecipientPermission ConvertRecipientPermissions(GraphObject graphPerms)
        {
            // Only the trustee's id (through GetTargetId) and its name are carried over; any
            // access rights are not read.
            var trustee = graphPerms.Get("trustee") as GraphObject;
            if (trustee == null)
            {
                return null;
            }

            return new RecipientPermission
            {
                trustee = this.GetTargetId(trustee),
                trusteeName = trustee.GetObjectName(),
            };
        }

        /// <inheritdoc />
        public string ConvertOnBehalfPermissions(
            string tenantId, GraphObject graphPerms, bool useNames)
        {
            var trustee = graphPerms.Get("trustee") as GraphObject;
            if (trustee == null)
            {
                return string.Empty;
            }

            // With useNames false, the id is returned when present. Otherwise, and for a trustee
            // without an id, the object name is returned.
            if (!useNames && !string.IsNullOrEmpty(trustee.GetId()))
            {
                return trustee.GetId();
            }

            return trustee.GetObjectName();
        }

        /// <inheritdoc />
        public string GetTargetId(GraphObject trustee)
        {
            if (trustee == null)
            {
                return null;
            }

            var id = trustee.GetId();
            var name = trustee.GetObjectName();

            // some results contain SelfObject but false id
            if (id.IsEmpty() || name.IsSelfIdentity())
            {
                // An empty id falls back to the name, and a self-identity name is returned even
                // when an id is present, since that id cannot be relied on.
                return name;
            }

            return id;
        }
    }
}
