/*
 * Fills parentGUID on a top-level Active Directory get by looking up the object's parent
 * distinguished name. PreGetAsync makes sure distinguishedName is selected. PostGetAsync then
 * derives the parent DN from it, resolves the domain from the path's partition id, and reads
 * objectGuid from the parent entry through ILookupService.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    using System.Threading.Tasks;
    using Cyverex.ServiceManager.Provider.Contracts.Extensions;
    using System.Linq;
    using Cyverex.ServiceManager.Provider.Contracts.Requests;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.ActiveDirectory.Utils;
    using Cyverex.ServiceManager.ActiveDirectory.Extensions;
    using Cyverex.ServiceManager.Schema.Contracts.Constants;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
    using Cyverex.ServiceManager.Policy.Contracts;

    sealed class ParentGuidPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
    {
        private readonly ILookupService lookupService;
        private readonly IAdDomainManager domainManager;

        public ParentGuidPolicy(log4net.ILog logger, ILookupService lookupService, IAdDomainManager domainManager) :
            base(logger, PolicyType.Enricher, BuiltinPolicyId.ParentGuid)
        {
            this.domainManager = domainManager;
            this.lookupService = lookupService;
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            this.PrepareRequest(request);
            return Task.CompletedTask;
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Only top-level gets are handled; gets nested under another request are left as they
            // are.
            if (request.ParentRequest == null && request.Path.IsActiveDirectory())
            {
                if (request.Attributes.IsAllSelected || request.Attributes.IsSelected("parentGUID"))
                {
                    var entity = request.GetResponse().Item;
                    string parentPath = entity.Get<string>("distinguishedName").GetParentDN();
                    // An empty parent DN means there is no parent to look up, so parentGUID stays
                    // unset.
                    if (!string.IsNullOrEmpty(parentPath))
                    {
                        var partitionId = request.Path.GetPartitionId();
                        var domain = await domainManager.TryGetByIdAsync(partitionId);
                        // An unknown partition skips the lookup silently. A missing parent entry
                        // is logged as a warning and leaves parentGUID unset.
                        if (domain != null)
                        {
                            var parentEntry = await lookupService.LookupDnAsync(parentPath, domain, new[] { "objectGuid" });
                            if (parentEntry != null)
                            {
                                var guid = parentEntry.Attributes.GetGuidValue("objectGuid");
                                entity.Set("parentGUID", guid);
                            }
                            else
                            {
                                logger.Warn("Unable to lookup parent object: " + parentPath);
                            }
                        }
                    }
                }
            }
        }

        private void PrepareRequest(ReadRequest request)
        {
            if (request.ParentRequest == null && request.Path.IsActiveDirectory())
            {
                if (request.Attributes.IsAllSelected || request.Attributes.IsSelected("parentGUID"))
                {
                    // distinguishedName is added only when Selected has entries; PostGetAsync
                    // needs it to derive the parent DN.
                    if (request.Attributes.Selected.Any())
                    {
                        request.Attributes.AddSelected("distinguishedName");
                    }
                }
            }
        }
    }
}
