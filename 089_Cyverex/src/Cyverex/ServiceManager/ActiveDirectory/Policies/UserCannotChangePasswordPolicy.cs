/*
 * Derives a va_userCannotChangePassword flag for Active Directory users from the object's
 * access-control entries. The pre-get and pre-search hooks widen an explicit attribute selection
 * so the security-descriptor permissions and objectType are also fetched. The post-get hook then
 * confirms the object is a user and inspects those entries. The flag ends up true, false or unset,
 * depending on which deny and allow entries name the self and everyone SIDs held in the fields.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using log4net;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Security.Cryptography;
using System.Security.AccessControl;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using System.Security.Principal;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    /// <summary>
    /// Adds a mapped va_userCannotChangePassword property.
    /// </summary>
    internal sealed class UserCannotChangePasswordPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType userType;
        private readonly ISchema schema;
        private readonly string selfSid;
        private readonly string worldSid;

        public UserCannotChangePasswordPolicy(
            ILog logger,
            ISchema schema)
            : base(logger, PolicyType.PostProcessing, BuiltinPolicyId.CannotChangePasswordPolicy)
        {
            this.schema = schema;
            this.userType = schema.GetEntityType("microsoft.ad.user");
            // The well-known self and everyone SIDs, in the string form SecurityIdentifier (Windows
            // only) gives them, compared against each entry's principal.
            this.selfSid = "S-1-5-10";
            this.worldSid = "S-1-1-0";
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            PrepareRequest(request);

            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            PrepareRequest(request);

            return Task.CompletedTask;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            // Runs only when the flag was requested, either through the default selection or by
            // name.
            if(request.Path.IsActiveDirectory() &&
                request.Attributes.IsDefaultOrSelectedAnyOf("va_userCannotChangePassword"))
            {
                var entity = request.GetResponse().Item;

                var dacl = entity.Get<IEnumerable<accessControlEntry>>("securityDescriptorAccessPermissions", null);

                // Without the permissions list nothing can be derived, so the property stays
                // absent.
                if (dacl == null) return Task.CompletedTask;

                // The path's type is checked first. Only when it is not a user type is the
                // object's own type resolved through the schema, and unknown or non-user types are
                // skipped.
                if(!request.Path.EntityType.IsEqualOrDerivedFrom(userType))
                {
                    var structuredType = schema.GetStructuredType(entity.GetObjectType());
                    if (structuredType == null || !structuredType.IsEqualOrDerivedFrom(userType)) return Task.CompletedTask;
                }

                GetUserCannotChangePassword(dacl, entity);
            }

            return Task.CompletedTask;
        }

        private void GetUserCannotChangePassword(IEnumerable<accessControlEntry> dacl, GraphObject entity)
        {

            // OfType drops plain entries. What remains are object-specific entries that have a
            // principal SID and whose object type matches this GUID, compared case-insensitively.
            var cannotChangeAces = dacl.OfType<objectAccessControlEntry>()
                .Where(a => a.principal?.sid != null && "ab721a53-1e2f-11d0-9819-00aa0040529b".Equals(a.objectAceType, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // With no matching entry the property is left unset rather than set to false.
            if (!cannotChangeAces.Any())
                return;

            var denyAces = cannotChangeAces
                .Where(a => a.aceQualifier == aceQualifier.AccessDenied);

            // Deny for self plus deny for everyone gives true. Deny for self without deny for
            // everyone sets nothing. No deny for self but an allow for everyone gives false, and
            // any other mix sets nothing. A deny for everyone alone therefore never yields true.
            if (denyAces.Any(a => a.principal.sid == selfSid))
            {
                if (denyAces.Any(a => a.principal.sid == worldSid))
                {
                    entity.Set("va_userCannotChangePassword", true, false);
                    return;
                }
            }
            else if (cannotChangeAces.Any(a => a.aceQualifier == aceQualifier.AccessAllowed && a.principal.sid == worldSid))
            {
                //exempt
                entity.Set("va_userCannotChangePassword", false, false);
            }
        }

        private void PrepareRequest(ReadRequest request)
        {
            if (request.Path.IsActiveDirectory() &&
                request.Attributes.IsSelectedOrDefault("va_userCannotChangePassword"))
            {
                // A default selection adds nothing here. An explicit selection gets the two source
                // attributes appended so the post step can read the entries and resolve the
                // object's type.
                if (request.Attributes.IsAnySelected)
                {
                    request.Attributes.AddSelected("securityDescriptorAccessPermissions");
                    request.Attributes.AddSelected("objectType");
                }
            }
        }
    }
}
