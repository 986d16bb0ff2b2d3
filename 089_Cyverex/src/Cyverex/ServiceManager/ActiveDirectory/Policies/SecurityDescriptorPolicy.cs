/*
 * Maps the binary nTSecurityDescriptor of Active Directory objects to and from four structured
 * properties: access permissions, audit entries, owner and group. On reads, the pre-get hook asks
 * for the raw descriptor when any of the four is explicitly selected. The post-get hook then
 * decodes it through the converter and sets only the parts the request wants. On updates, the
 * pre-modify hook reads the live descriptor, merges the supplied parts into it, and writes it back
 * with a mask naming the changed parts. It then strips the four properties from the pending
 * update, and marks the request as handled here if nothing else remains.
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
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    using ActiveDirectory;

    /// <summary>
    /// Adds a mapped securityDescriptor* properties.
    /// </summary>
    public class SecurityDescriptorPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Decodes raw descriptor bytes into structured parts and merges structured parts back into
        /// existing descriptor bytes.
        /// </summary>
        private ISecurityDescriptorConverter _sdConverter;
        private IRequestService _requestService;

        public SecurityDescriptorPolicy(
            ILog logger,
            ISecurityDescriptorConverter sdConverter,
            IRequestService requestService)
            : base(logger, PolicyType.PostProcessing, BuiltinPolicyId.SecurityDescriptor)
        {
            _sdConverter = sdConverter;
            _requestService = requestService;
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            if (!IsADRequest(request))
                return Task.CompletedTask;

            // The raw descriptor is only added to an explicit selection; with no selection the
            // default attribute set is left untouched.
            if (request.Attributes.IsAnySelected && request.Attributes.IsSelectedAnyOf(new[] { "securityDescriptorAccessPermissions", "securityDescriptorAuditEntries", "securityDescriptorOwner", "securityDescriptorGroup" }))
            {
                request.Attributes.AddSelected("nTSecurityDescriptor");
            }

            return Task.CompletedTask;
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (!IsADRequest(request))
                return;

            var entity = request.GetResponse().Item;                                                        
            // The null-conditional call means a missing entity and a missing descriptor both skip
            // mapping.
            var sdBytes = entity?.Get<byte[]>("nTSecurityDescriptor", null);            
            if(sdBytes != null)
            {
                // Decoding is skipped entirely when none of the four structured properties is
                // selected or default.
                if (request.Attributes.IsDefaultOrSelectedAnyOf(
                    "securityDescriptorAccessPermissions", 
                    "securityDescriptorAuditEntries", 
                    "securityDescriptorOwner", 
                    "securityDescriptorGroup"))
                {
                    // The partition id of the object's path is handed to the converter together
                    // with the raw bytes.
                    var domainNc = request.Path.GetPartitionId();

                    // One conversion serves all four properties, and each part is then set only if
                    // that property is selected or default.
                    var sd = await _sdConverter.ConvertSecurityDescriptorAsync(domainNc, sdBytes);
                    if(request.Attributes.IsSelectedOrDefault("securityDescriptorAccessPermissions"))
                    {
                        entity.Set("securityDescriptorAccessPermissions", sd.dacl, false);
                    }                

                    if (request.Attributes.IsSelectedOrDefault("securityDescriptorAuditEntries"))
                    {
                        entity.Set("securityDescriptorAuditEntries", sd.sacl, false);
                    }

                    if (request.Attributes.IsSelectedOrDefault("securityDescriptorOwner"))
                    {
                        entity.Set("securityDescriptorOwner", sd.owner, false);
                    }

                    if (request.Attributes.IsSelectedOrDefault("securityDescriptorGroup"))
                    {
                        entity.Set("securityDescriptorGroup", sd.group, false);
                    }
                }
            }
        }

        private bool IsADRequest(GetObjectRequest request)
        {
            return request.Path.IsActiveDirectory();
        }

        public override async Task PreModifyAsync(ModifyRequest request)
        {
            if (!CanModify(request))
                return;

            // CanModify has already confirmed the request is an UpdateEntityRequest, so this cast
            // cannot fail.
            var req = (UpdateEntityRequest)request;

            var entity = req.Item;
            var dacl = entity.Get<GraphObject[]>("securityDescriptorAccessPermissions", null);
            var sacl = entity.Get<GraphObject[]>("securityDescriptorAuditEntries", null);
            var owner = entity.Get<GraphObject>("securityDescriptorOwner", null);
            var group = entity.Get<GraphObject>("securityDescriptorGroup", null);

            // An update that touches none of the four properties passes through unchanged, and no
            // descriptor is read.
            if (dacl == null && sacl == null && owner == null && group == null)
                return;

            // The current descriptor is read from the directory so UpdateSecurityDescriptor can
            // combine it with the supplied parts. Parts that were not supplied are passed to it as
            // null.
            var sdBytes = await GetLiveSecurityDescriptorAsync(request.Path.ToString(true));
            var newSd = _sdConverter.UpdateSecurityDescriptor(sdBytes, owner, dacl, sacl, group);

            // The mask records which parts were supplied. For example, an update carrying only
            // owner and access permissions yields Owner | Dacl, which is sent as its integer
            // value.
            SecurityDescriptorFlags sdFlags = 0;

            if (dacl != null) sdFlags |= SecurityDescriptorFlags.Dacl;
            if (sacl != null) sdFlags |= SecurityDescriptorFlags.Sacl;
            if (owner != null) sdFlags |= SecurityDescriptorFlags.Owner;
            if (group != null) sdFlags |= SecurityDescriptorFlags.Group;


            var args = new Dictionary<string, StringValues>()
            {
                { "securityMasks", ((int)sdFlags).ToString() }
            };

            // The descriptor is written through its own update, on a fresh entity that holds only
            // the new raw descriptor.
            var updated = new GraphObject();
            updated.Set("nTSecurityDescriptor", newSd, false);

            logger.Info($"Updating SD. Masks: {sdFlags} Entity: {request.Path}");
            // If this write throws, the method exits before the structured properties are removed
            // from the pending update.
            await _requestService.UpdateAsync(request.Path.ToString(true), updated, true, ExecutionFlow.InvokeNextPolicyFirst, args);

            // The structured properties are stripped so the remaining update carries only the
            // other attributes.
            entity.Remove("securityDescriptorAccessPermissions");
            entity.Remove("securityDescriptorAuditEntries");
            entity.Remove("securityDescriptorOwner");
            entity.Remove("securityDescriptorGroup");

            // When the update held nothing but descriptor properties, recording this policy as
            // handler marks the request as fully handled here.
            if (entity.IsEmpty())
                request.SetHandlerId(Id);
        }

        /// <summary>
        /// Returns null when the live object, or its nTSecurityDescriptor value, comes back
        /// missing.
        /// </summary>
        private async Task<byte[]?> GetLiveSecurityDescriptorAsync(string path)
        {
            var live = await _requestService.GetAsync(path,
                new[] { "nTSecurityDescriptor" },
                Enumerable.Empty<Cyverex.ServiceManager.Provider.Contracts.Query.QueryOption>(),
                ExecutionFlow.InvokeNextPolicyFirst,
                null);

            var sdBytes = live?.Get<byte[]>("nTSecurityDescriptor", null);

            return sdBytes;
        }

        /// <summary>
        /// Only entity updates on Active Directory paths qualify; every other kind of ModifyRequest
        /// is ignored.
        /// </summary>
        private bool CanModify(ModifyRequest request)
        {
            return request is UpdateEntityRequest ur &&
                request.Path.IsActiveDirectory();
        }
    }
}
