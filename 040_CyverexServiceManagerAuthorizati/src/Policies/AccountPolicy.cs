/*
 * Hooks account handling into the request pipeline as an extension policy. When an account is read
 * with its photo requested, PreGetAsync first widens an explicit selection with the identity
 * fields, and PostGetAsync then uses them to fetch a photo from Azure tenants or AD domains and
 * write it into the result. Creating a profile element fills its accountId from the request path,
 * and deleting or updating an account clears the user provisioning cache for that key.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Authority;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Authorization.Policies
{
    internal sealed class AccountPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType accountType;
        private readonly IEdmEntityType profileType;
        private readonly IUserProvisionService userProvisionService;
        private readonly IEdmProperty photoProperty;
        private readonly IRequestService requestService;

        /// <summary>
        /// Entity types and the photo property are resolved once here, so the schema must already
        /// hold these names when the policy is built.
        /// </summary>
        public AccountPolicy(ILog logger, ISchema schema, IRequestService requestService, IUserProvisionService userProvisionService) : base(logger, PolicyType.Extension, BuiltinPolicyId.Account)
        {
            accountType = schema.GetEntityType("cyverex.graph.account");
            profileType = schema.GetEntityType("cyverex.graph.accountProfileElement");
            this.userProvisionService = userProvisionService;
            this.requestService = requestService;
            photoProperty = schema.GetProperty(accountType, "photo");
        }

        public override async Task PostGetAsync(GetObjectRequest request)
        {
            // Runs for both "all attributes" and an explicit selection that includes photo.
            if (request.EntityType == accountType && request.Attributes.IsAllOrSelectedAnyOf("photo"))
            {
                var entity = request.GetResponse().Item;
                // externalId is the user's id in the source directory, and sourceId names the
                // tenant or domain it came from; either may be null.
                var externalId = entity.Get<string?>("externalId", null);
                var systemId = entity.Get<string?>("sourceId", null);
                MediaStream? photo = null;
                if (!string.IsNullOrEmpty(externalId))
                {
                    // Any value that is not a sourceAuthority leaves photo null.
                    var tmp = entity.Get("sourceType");
                    if (tmp is sourceAuthority sourceType)
                    {
                        if (sourceType == sourceAuthority.azureAD)
                        {
                            // Without a tenant id every tenant is tried in turn, and the first one
                            // that returns a photo wins.
                            if (string.IsNullOrEmpty(systemId))
                            {
                                var tenants = await requestService.SearchAllAsync(GraphPath.Tenants, new string[] { "id" });
                                foreach (var tenant in tenants)
                                {
                                    photo = await TryGetAzurePhotoAsync(externalId, tenant.GetId());
                                    if (photo != null)
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                photo = await TryGetAzurePhotoAsync(externalId, systemId);
                            }
                        }
                        else if (sourceType == sourceAuthority.windowsOrActiveDirectory)
                        {
                            // Both id and domainSid are loaded so domains can be matched against
                            // sourceId and then addressed by id.
                            var domains = await requestService.SearchAllAsync(GraphPath.Domains, new string[] { "id", "domainSid" });
                            if (!string.IsNullOrEmpty(systemId))
                            {
                                // Domains whose SID matches sourceId (ignoring case) are tried
                                // first; if none match, all domains are searched instead of giving
                                // up.
                                var matches = domains.Where(o => o.Get("domainSid", string.Empty).Equals(systemId, StringComparison.OrdinalIgnoreCase));
                                if (matches.Any())
                                {
                                    domains = matches.ToList();
                                }
                            }
                            foreach (var domain in domains)
                            {
                                photo = await TryGetAdPhotoAsync(externalId, domain.GetId());
                                if (photo != null)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                // Always written, even when null, so a requested photo never keeps a previous
                // value.
                entity.Set("photo", photo, false);
            }
        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            // Only needed for explicit selections, because "all attributes" already returns these
            // fields for PostGetAsync.
            if (request.EntityType == accountType && request.Attributes.IsAllOrSelectedAnyOf("photo") && request.Attributes.IsAnySelected)
            {
                request.Attributes.AddSelected("externalId");
                request.Attributes.AddSelected("sourceId");
                request.Attributes.AddSelected("sourceType");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lets a profile element be created under an account path without repeating accountId in
        /// the body.
        /// </summary>
        public override Task PreCreateAsync(CreateRequest request)
        {
            if (request.EntityType == profileType)
            {
                var accountId = request.Item.Get<string?>("accountId", null);
                if (string.IsNullOrEmpty(accountId))
                {
                    // Takes the first non-null key value of the last account segment in the path,
                    // e.g. accounts('42')/profile gives "42".
                    accountId = request.Path.LastKeySegmentByType(accountType)?.Keys.Select(o => o.Value?.ToString()).FirstOrDefault(o => o != null);
                    if (!string.IsNullOrEmpty(accountId))
                    {
                        request.Item.Set("accountId", accountId, false);
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deleting an account clears its cached provisioning data, keyed by the last path key.
        /// </summary>
        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType == accountType)
            {
                await userProvisionService.ResetCacheAsync(request.Path.LastKey);
            }
        }

        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Other modify request types do not reset the cache; only whole-entity updates do.
            if (request.EntityType == accountType && request is UpdateEntityRequest)
            {
                await userProvisionService.ResetCacheAsync(request.Path.LastKey);
            }
        }

        #region Private

        /// <summary>
        /// Returns null both when no content comes back and when the request throws, so the tenant
        /// loop in PostGetAsync moves on to the next tenant.
        /// </summary>
        private async Task<MediaStream?> TryGetAzurePhotoAsync(string userId, string tenantId)
        {
            try
            {
                // Reads the user's photo stream through the Microsoft Graph path for the given
                // tenant, read-only.
                var photo = await requestService.GetStreamAsync(GraphPath.Build(GraphPath.MsGraphTenants, tenantId, "users", userId, "photo"), readOnly: true);
                if (photo?.Content != null)
                {
                    return new MediaStream()
                    {
                        Content = photo.Content,
                        Info = new MediaInfo()
                        {
                            ContentType = "image/jpeg",
                            Name = "photo",
                            Size = photo?.Info.Size ?? photo.Content.Length
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                // Logged at Info level, since a missing photo is expected for many users.
                logger.Info("Failed to get photo stream. User: " + userId, ex);
            }
            return default;
        }

        /// <summary>
        /// userSid is the account's externalId as a SID string; the domain's directory is searched
        /// for one user object with that SID.
        /// </summary>
        private async Task<MediaStream?> TryGetAdPhotoAsync(string userSid, string domainId)
        {
            try
            {
                var queryOptions = new[] {
                    new FilterOption($"{"objectSid"} eq binary'{userSid.SidToBase64()}' and {"objectCategory"} eq user")
                };
                var user = await requestService.SearchFirstAsync(GraphPath.Build(GraphPath.MsAdDomains, domainId, "directoryObjects"), new string[] { "objectPath", "thumbnailPhoto" }, queryOptions);
                // A missing user or a thumbnailPhoto that is not a byte array gives null, which
                // lets the domain loop try the next domain.
                if (user?.Get("thumbnailPhoto") is byte[] photo)
                {
                    return new MediaStream()
                    {
                        Content = new MemoryStream(photo),
                        Info = new MediaInfo()
                        {
                            ContentType = "image/jpeg",
                            Name = "photo",
                            Size = photo.Length,
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                logger.Info("Failed to get photo stream. User: " + userSid, ex);
            }
            return default;
        }
        #endregion
    }
}
