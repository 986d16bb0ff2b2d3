using System.Text.RegularExpressions;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ConditionalAccess;
using log4net;
using MoreLinq;
using Task = System.Threading.Tasks.Task;
using Request = Cyverex.ServiceManager.Provider.Contracts.Requests.Request;

namespace Cyverex.ServiceManager.Office365.Policies;

using Microsoft.OData.Edm;
using Microsoft.Extensions.Primitives;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Policy.Contracts;

internal sealed partial class ConditionalAccessPolicy : Policy
{
    /// <summary>
    /// Native policy entity type, looked up once from the schema; IsCapRequest compares each
    /// request's entity type against it with ==, and every public hook does nothing unless that
    /// comparison holds.
    /// </summary>
    private readonly IEdmEntityType policyType;
    private readonly ICacheService cacheService;
    private readonly IRequestService requestService;
    /// <summary>
    /// Flat property names this policy owns. Write hooks act only if at least one of them is set
    /// and remove them all before the request continues; on reads, selecting any of them pulls the
    /// three native containers into the selection.
    /// </summary>
    private readonly string[] handledProps;
    /// <summary>
    /// Selection sent when searching linked entities; AllocateEntityLink builds each link from the
    /// id, object type, name and path of the result.
    /// </summary>
    private readonly string[] commonEntityProps;
    /// <summary>
    /// Same as commonEntityProps plus appId, because cloud app conditions store application ids and
    /// AllocateApp uses appId as the link id so that results can be matched back to the requested
    /// ids.
    /// </summary>
    private readonly string[] principalAppProps;

    /// <summary>
    /// Cache lifetime for apps, service principals and terms of use agreements resolved by
    /// GetEntitiesAsync.
    /// </summary>
    private static TimeSpan principalCacheTimeout = TimeSpan.FromHours(10);
    //Ids may rotated in some cases
    private static TimeSpan userCacheTimeout = TimeSpan.FromHours(3);
    /// <summary>
    /// Group lookups share the three-hour lifetime; named locations use userCacheTimeout rather
    /// than a lifetime of their own.
    /// </summary>
    private static TimeSpan groupCacheTimeout = TimeSpan.FromHours(3);
    /// <summary>
    /// TimeSpan.MaxValue is a sentinel: GetEntitiesAsync checks for it and stores the entry with
    /// SetPermanent instead of an absolute expiry, so role templates are never refreshed through
    /// the cache.
    /// </summary>
    private static TimeSpan roleCacheTimeout = TimeSpan.MaxValue;
    /// <summary>
    /// External tenants resolved through findTenantInformationByTenantId are also cached
    /// permanently through the MaxValue sentinel.
    /// </summary>
    private static TimeSpan tenantCacheTimeout = TimeSpan.MaxValue;
    /// <summary>
    /// Authentication context lookups expire after one hour, the shortest lifetime used here.
    /// </summary>
    private static TimeSpan authCtxTimeout = TimeSpan.FromHours(1);

    /// <summary>
    /// Registers as the built-in conditional access policy and prepares the property lists once;
    /// the policy type must be looked up here so that IsCapRequest can compare without touching the
    /// schema on every request.
    /// </summary>
    public ConditionalAccessPolicy(
        ILog logger,
        ISchema schema,
        IRequestService requestService,
        ICacheService cacheService
    ) : base(
        logger,
        PolicyType.Policy,
        BuiltinPolicyId.ConditionalAccess)
    {
        // The name passed here is the native type every hook compares against; requests for any
        // other entity type pass through unchanged.
        this.policyType = schema.GetEntityType("microsoft.graph.conditionalAccessPolicy");
        this.requestService = requestService;
        this.cacheService = cacheService;

        this.handledProps = new[]
                            {
                                "va_includedCloudApps",
                                "va_excludedCloudApps",
                                "va_includedUserActions",
                                "va_includedAuthenticationContexts",
                                "va_includedUsers",
                                "va_excludedUsers",
                                "va_includedGroups",
                                "va_excludedGroups",
                                "va_includedRoles",
                                "va_excludedRoles",
                                "va_includedGuestsOrExternalUsers",
                                "va_excludedGuestsOrExternalUsers",
                                "va_includedExternalUserTenants",
                                "va_excludedExternalUserTenants",
                                "va_includedServicePrincipals",
                                "va_excludedServicePrincipals",
                                "va_clientApps",
                                "va_excludedDeviceStates",
                                "va_includedDevicesStates",
                                "va_deviceFilter",
                                "va_userRiskLevels",
                                "va_signInRiskLevels",
                                "va_includedDevicePlatforms",
                                "va_excludedDevicePlatforms",
                                "va_excludedLocations",
                                "va_includedLocations",
                                "va_grantBuiltInControls",
                                "va_grantCustomControls",
                                "va_grantControlsRelationship",
                                "va_grantControlsTermsOfUse",
                                "va_authenticationStrength",
                                "va_sessionAppEnforcedRestrictions",
                                "va_sessionConditionalAccessAppControl",
                                "va_sessionSignInFrequency",
                                "va_persistentBrowserSession",
                                "va_sessionDisableResilienceDefaults",
                                "va_sessionContinuousAccessEvaluation",
                            };
        // Kept as a field and passed as params to SearchEntitiesAsync, so each search asks only
        // for the fields AllocateEntityLink reads.
        this.commonEntityProps = new[] {"objectType", "id", "objectName", "objectPath"};
        this.principalAppProps = new[] {"objectType", "id", "objectName", "objectPath", "appId"};
    }

    /// <summary>
    /// Only changes the selection; the flat values for a single object are filled in by
    /// PostGetAsync, which this class implements for gets only.
    /// </summary>
    public override Task PreSearchAsync(SearchRequest request)
    {
        // Requests for any other entity type are left untouched.
        if (IsCapRequest(request))
        {
            HandleSelection(request);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same selection handling as for search, so that PostGetAsync finds the native containers it
    /// converts.
    /// </summary>
    public override Task PreGetAsync(GetObjectRequest request)
    {
        if (IsCapRequest(request))
        {
            HandleSelection(request);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs after the service has answered; converts the native containers of the returned item
    /// into flat properties.
    /// </summary>
    public override async Task PostGetAsync(GetObjectRequest request)
    {
        if (IsCapRequest(request))
        {
            await GetCapPropsAsync(request);
        }
    }

    /// <summary>
    /// Converts the flat values on a new policy into native form. Missing containers are created
    /// empty so the setters always have a target; each setter removes its container again if it
    /// stays empty. The grant controls step runs last and is awaited because it may call the
    /// service to find or create an authentication strength.
    /// </summary>
    public override async Task PreCreateAsync(CreateRequest request)
    {
        if (IsCapRequest(request))
        {
            var policy = request.Item;

            // With no handled property set, the native payload is sent exactly as given and none
            // of the conversion below runs.
            if (!policy.IsAnySet(handledProps))
            {
                return;
            }

            // A policy that already carries native conditions keeps them; the flat values are
            // merged into that object rather than replacing it.
            var conditions = policy.Get<GraphObject>("conditions");
            if (conditions is null)
            {
                conditions = new GraphObject();
                policy.Set("conditions", conditions);
            }

            var grantControls = policy.Get<GraphObject>("grantControls");
            if (grantControls is null)
            {
                grantControls = new GraphObject();
                policy.Set("grantControls", grantControls);
            }

            var sessionControls = policy.Get<GraphObject>("sessionControls");
            if (sessionControls is null)
            {
                sessionControls = new GraphObject();
                policy.Set("sessionControls", sessionControls);
            }

            // Conditions and session controls are converted synchronously; their order does not
            // matter because each writes to its own container.
            SetNativeConditionCapProps(policy, conditions);
            SetNativeSessionControlCapProps(policy, sessionControls);
            // The request is passed on so that CreateAuthStrengthByNameAsync can report success or
            // failure messages against va_authenticationStrength.
            await SetNativeGrantControlCapPropsAsync(policy, grantControls, request);

            // Removes each handled name so only native fields reach the service. PrepareUpdate
            // touches only the three containers, so running it after or before this removal gives
            // the same payload.
            handledProps.ForEach(p => policy.Remove(p));
            PrepareUpdate(policy);
        }
    }

    /// <summary>
    /// Handles only UpdateEntityRequest; other modify requests, and any request whose entity type
    /// is not the policy type, are returned unchanged.
    /// </summary>
    public override async Task PreModifyAsync(ModifyRequest request)
    {
        if (!IsCapRequest(request) ||
            request is not UpdateEntityRequest updateRequest)
        {
            return;
        }

        var policy = updateRequest.Item;

        // As on create, an update that sets no flat property passes through without touching the
        // native containers.
        if (!policy.IsAnySet(handledProps))
        {
            return;
        }

        // Each container is null when the update does not carry it; the branch below then uses the
        // stored version as the base for the merge.
        var conditions = policy.Get<GraphObject>("conditions");
        var grantControls = policy.Get<GraphObject>("grantControls");
        var sessionControls = policy.Get<GraphObject>("sessionControls");

        //We want to combine incoming CAP condition values with a stored
        //condition values.
        if (conditions is null || grantControls is null || sessionControls is null)
        {
            // One read of the stored policy fetches all three containers whenever any of them is
            // missing. Example: an update that sets only va_excludedUsers gets the stored
            // conditions, only users.excludeUsers in them is overwritten, and the stored
            // applications, locations and other conditions are sent back unchanged.
            var storedPolicy = await
                                   requestService.GetAsync<GraphObject>(updateRequest.Path.ToString(true),
                                                                        new[]
                                                                        {
                                                                            "conditions",
                                                                            "grantControls",
                                                                            "sessionControls",
                                                                        });

            if (conditions is null)
            {
                // A stored policy without the container falls back to an empty object, which
                // RemoveEmptyContainer may null again if nothing is written to it.
                conditions = storedPolicy.Get<GraphObject>("conditions") ?? new GraphObject();
            }

            if (grantControls is null)
            {
                grantControls = storedPolicy.Get<GraphObject>("grantControls") ?? new GraphObject();
            }

            if (sessionControls is null)
            {
                sessionControls = storedPolicy.Get<GraphObject>("sessionControls") ?? new GraphObject();
            }

            // All three are written back, including those already supplied by the request, so the
            // setters below and the native payload refer to the same objects.
            policy.Set("conditions", conditions);
            policy.Set("grantControls", grantControls);
            policy.Set("sessionControls", sessionControls);
        }

        // Same conversion as on create; here the targets may already hold stored values, so any
        // flat property left unset keeps the stored native value.
        SetNativeConditionCapProps(policy, conditions);
        SetNativeSessionControlCapProps(policy, sessionControls);
        await SetNativeGrantControlCapPropsAsync(policy, grantControls, request);

        // Annotations copied from the stored read are stripped here before the update is sent.
        PrepareUpdate(policy);

        handledProps.ForEach(p => policy.Remove(p));
    }

    //CAP -> Native
    private void SetNativeConditionCapProps(GraphObject policy,
                                            GraphObject conditions)
    {
        // Forwards to the policy-aware SetNativeIds with the conditions object as parent, so each
        // flat list of links becomes an array of distinct ids under
        // conditions.<container>.<target>.
        void SetNativeCollectionProperty(string containterProperty,
                                         string sourcePropertyName,
                                         string targetPropertyName)
        {
            SetNativeIds(policy,
                         conditions,
                         containterProperty,
                         sourcePropertyName,
                         targetPropertyName);
        }

        // Creates conditions.users and the named guest container on demand, then writes the value,
        // including null, under the target name.
        void SetGuestPropertyValue(object? sourceValue,
                                   string guestsContainerName,
                                   string targetPropertyName)
        {
            var users = conditions.Get<GraphObject>("users");
            if (users is null)
            {
                users = new GraphObject();
                conditions.Set("users", users);
            }

            var guests = users.Get<GraphObject>(guestsContainerName);
            if (guests is null)
            {
                guests = new GraphObject();
                users.Set(guestsContainerName, guests);
            }

            guests.Set(targetPropertyName, sourceValue);
        }

        // Writes guestOrExternalUserTypes when the flat value is non-null or was set explicitly,
        // so an explicit null clears it; an unset property leaves the native value as it was.
        void SetGuestTypeProperty(string sourcePropertyName,
                                  string guestsContainerName)
        {
            var sourceValue = policy.Get(sourcePropertyName);
            if (sourceValue is not null || policy.IsValueSet(sourcePropertyName))
            {
                SetGuestPropertyValue(sourceValue,
                                      guestsContainerName,
                                      "guestOrExternalUserTypes");
            }
        }

        // Builds the externalTenants object from a flat list of tenant links. An empty or null
        // list only clears the native value when the flat property was set explicitly.
        void SetGuestTenantProperty(string sourcePropertyName,
                                    string guestsContainerName)
        {
            var sourceValue = policy.GetAsGraphCollection(sourcePropertyName);
            if (sourceValue != null && sourceValue.Any())
            {
                var enumeratedTenants = new GraphObject();
                // Any link whose id is "all" turns the whole list into the all-tenants form and
                // the other ids are dropped, e.g. [all, t1] gives membershipKind "all" with no
                // members.
                if (sourceValue.Any(g => g.GetId().Is("all")))
                {
                    enumeratedTenants.Set("@odata.type",
                                          "#microsoft.graph.conditionalAccessAllExternalTenants");
                    enumeratedTenants.Set("membershipKind",
                                          "all");
                }
                else
                {
                    // Duplicates are removed: links [t1, t1, t2] give members [t1, t2] with
                    // membershipKind "enumerated".
                    var tenantIds = sourceValue.Select(k => k.GetId()!).Distinct()
                                               .ToArray();

                    enumeratedTenants.Set("@odata.type",
                                          "#microsoft.graph.conditionalAccessEnumeratedExternalTenants");
                    enumeratedTenants.Set("membershipKind",
                                          "enumerated");
                    enumeratedTenants.Set("members",
                                          tenantIds);
                }

                SetGuestPropertyValue(enumeratedTenants,
                                      guestsContainerName,
                                      "externalTenants");
            }
            else if (policy.IsValueSet(sourcePropertyName))
            {
                // An explicitly set but empty tenant list writes externalTenants as null;
                // NormalizeGuests then drops the whole guest container because externalTenants is
                // null.
                SetGuestPropertyValue(null,
                                      guestsContainerName,
                                      "externalTenants");
            }
        }

        // Enforces that a guest container holds both guestOrExternalUserTypes and externalTenants.
        // A container that is null, or that lacks either value, is set to null with a warning.
        // Example: setting only va_includedGuestsOrExternalUsers on a policy whose native guest
        // container has no externalTenants removes includeGuestsOrExternalUsers entirely.
        void NormalizeGuests(string name)
        {
            var users =
                conditions.Get<GraphObject>("users");
            // Only acts when the users container exists and actually carries the guest property,
            // so policies without guests are untouched.
            if (users is null || !users.IsValueSet(name))
            {
                return;
            }

            var guests = users.Get<GraphObject>(name);
            if (guests is null)
            {
                users.Set(name, null, true);
            }
            else if (!guests.IsNotNullValue("guestOrExternalUserTypes") ||
                     !guests.IsNotNullValue("externalTenants"))
            {
                logger.Warn($"CAP: removing incomplete {name}");
                users.Set(name, null, true);
            }
        }

        // True when conditions.users or the named property is absent, null or an empty collection,
        // as decided by IsEmptyValue.
        bool IsEmptyUsersValue(string propertyName)
        {
            return IsEmptyContainerValue(conditions, "users", propertyName);
        }

        // Null-safe membership test over native id lists, using the Is extension for the
        // comparison.
        bool HasId(IEnumerable<string>? ids,
                   string idToCheck)
        {
            if (ids is null)
            {
                return false;
            }

            return ids.Any(u => u.Is(idToCheck));
        }

        // Cloud apps, user actions and authentication contexts all land in
        // conditions.applications.
        SetNativeCollectionProperty("applications",
                                    "va_includedCloudApps",
                                    "includeApplications");
        SetNativeCollectionProperty("applications",
                                    "va_excludedCloudApps",
                                    "excludeApplications");
        SetNativeCollectionProperty("applications",
                                    "va_includedUserActions",
                                    "includeUserActions");
        SetNativeCollectionProperty("applications",
                                    "va_includedAuthenticationContexts",
                                    "includeAuthenticationContextClassReferences");

        // Drops conditions.applications when every property in it is empty, including a container
        // that was just created with no values.
        RemoveEmptyContainer(conditions,
                             "applications");

        // Users, groups and roles each map to an include and an exclude array under
        // conditions.users.
        SetNativeCollectionProperty("users",
                                    "va_includedUsers",
                                    "includeUsers");
        SetNativeCollectionProperty("users",
                                    "va_excludedUsers",
                                    "excludeUsers");
        SetNativeCollectionProperty("users",
                                    "va_includedGroups",
                                    "includeGroups");
        SetNativeCollectionProperty("users",
                                    "va_excludedGroups",
                                    "excludeGroups");
        SetNativeCollectionProperty("users",
                                    "va_includedRoles",
                                    "includeRoles");
        SetNativeCollectionProperty("users",
                                    "va_excludedRoles",
                                    "excludeRoles");
        // Guest types are written before tenants so that both halves are in place before
        // NormalizeGuests checks them.
        SetGuestTypeProperty("va_includedGuestsOrExternalUsers", "includeGuestsOrExternalUsers");
        SetGuestTypeProperty("va_excludedGuestsOrExternalUsers", "excludeGuestsOrExternalUsers");
        SetGuestTenantProperty("va_includedExternalUserTenants",
                               "includeGuestsOrExternalUsers");
        SetGuestTenantProperty("va_excludedExternalUserTenants",
                               "excludeGuestsOrExternalUsers");

        // Normalization runs after both setters, so a guest container left incomplete by the flat
        // values is removed before the defaults below are computed.
        NormalizeGuests("includeGuestsOrExternalUsers");
        NormalizeGuests("excludeGuestsOrExternalUsers");

        // When no users, groups, roles or guests are included (and no guests are excluded),
        // includeUsers becomes ["None"]. Example: a new policy that sets only va_excludedUsers
        // still gets includeUsers ["None"].
        if (IsEmptyUsersValue("includeUsers") &&
            IsEmptyUsersValue("includeGroups") &&
            IsEmptyUsersValue("includeRoles") &&
            IsEmptyUsersValue("includeGuestsOrExternalUsers") &&
            IsEmptyUsersValue("excludeGuestsOrExternalUsers"))
        {
            // If no users, groups, roles or guests are included, then include "None".
            SetNativeIds(conditions,
                         "users",
                         new[] {"None"},
                         "includeUsers");
        }

        // Read after all user setters have run, so these reflect both incoming flat values and, on
        // updates, stored native values; a value that is not an IEnumerable<string> reads as null.
        var includeUsersNativeValue = GetContainerPropertyValue<IEnumerable<string>>(conditions,
                                                                                     "users",
                                                                                     "includeUsers");
        var excludeUsersNativeValue = GetContainerPropertyValue<IEnumerable<string>>(conditions,
                                                                                     "users",
                                                                                     "excludeUsers");

        //sanitize users values
        if (includeUsersNativeValue is not null &&
            includeUsersNativeValue.Count() > 1)
        {
            // For inclusions "All" wins: [All, u1] becomes [All]. Otherwise "None" is dropped from
            // a mix: [None, u1] becomes [u1]. Lists with a single entry skip this block and are
            // kept as they are.
            if (HasId(includeUsersNativeValue,
                      "All"))
            {
                includeUsersNativeValue = includeUsersNativeValue.Where(c => c.Is("All"));
            }
            else if (HasId(includeUsersNativeValue,
                           "None"))
            {
                includeUsersNativeValue =
                    includeUsersNativeValue.Where(c => !c.Is("None"));
            }

            // The list is written back even when it contained neither value, which rewrites the
            // same ids.
            SetNativeIds(conditions,
                         "users",
                         includeUsersNativeValue.ToArray(),
                         "includeUsers");
        }

        if (excludeUsersNativeValue is not null &&
            excludeUsersNativeValue.Count() > 1)
        {
            // For exclusions the precedence is reversed: "None" wins, so [None, u1] becomes
            // [None], while "All" is dropped from a mix, so [All, u1] becomes [u1].
            if (HasId(excludeUsersNativeValue,
                      "None"))
            {
                excludeUsersNativeValue =
                    excludeUsersNativeValue.Where(c => c.Is("None")).ToArray();
            }
            else if (HasId(excludeUsersNativeValue,
                           "All"))
            {
                excludeUsersNativeValue =
                    excludeUsersNativeValue.Where(c => !c.Is("All")).ToArray();
            }

            SetNativeIds(conditions,
                         "users",
                         excludeUsersNativeValue?.ToArray(),
                         "excludeUsers");
        }

        // When guests are included and includeUsers still contains none, includeUsers is set to
        // null through the cleanEmptyValues path of SetNativeIds rather than written as an empty
        // array.
        if (!IsEmptyUsersValue("includeGuestsOrExternalUsers") &&
            HasId(includeUsersNativeValue,
                  "none"))
        {
            SetNativeIds(conditions,
                         "users",
                         [],
                         "includeUsers",
                         true);
        }

        // The same clearing applies to excludeUsers when it holds none and guests are included.
        if (!IsEmptyUsersValue("includeGuestsOrExternalUsers") &&
            HasId(excludeUsersNativeValue,
                  "none"))
        {
            SetNativeIds(conditions,
                         "users",
                         [],
                         "excludeUsers",
                         true);
        }

        // Service principal filters live in conditions.clientApplications, which is removed below
        // if both arrays end up empty.
        SetNativeCollectionProperty("clientApplications",
                                    "va_includedServicePrincipals",
                                    "includeServicePrincipals");
        SetNativeCollectionProperty("clientApplications",
                                    "va_excludedServicePrincipals",
                                    "excludeServicePrincipals");

        RemoveEmptyContainer(conditions,
                             "clientApplications");

        // Named locations map to includeLocations and excludeLocations; an empty locations
        // container is removed afterwards.
        SetNativeCollectionProperty("locations",
                                    "va_includedLocations",
                                    "includeLocations");
        SetNativeCollectionProperty("locations",
                                    "va_excludedLocations",
                                    "excludeLocations");

        RemoveEmptyContainer(conditions,
                             "locations");

        // Device states are id lists; the device filter is copied as a whole object and only when
        // it is non-null, so a null flat value cannot clear an existing filter.
        SetNativeCollectionProperty("devices",
                                    "va_includedDevicesStates",
                                    "includeDevices");
        SetNativeCollectionProperty("devices",
                                    "va_excludedDeviceStates",
                                    "excludeDevices");
        SetConditionContainerProperty(policy,
                                      conditions,
                                      "devices",
                                      "va_deviceFilter",
                                      "deviceFilter");

        // Platforms are handled in their own method, which also removes an empty platforms
        // container.
        SetDevicePlatformProps(policy, conditions);

        // These three are copied verbatim onto conditions, including an explicit null; they are
        // not ids, so no link conversion happens.
        SetNativeProperty(policy,
                          conditions,
                          "va_clientApps",
                          "clientAppTypes");
        SetNativeProperty(policy,
                          conditions,
                          "va_signInRiskLevels",
                          "signInRiskLevels");
        SetNativeProperty(policy,
                          conditions,
                          "va_userRiskLevels",
                          "userRiskLevels");
    }

    /// <summary>
    /// Converts the flat grant control values into the native grantControls object: terms of use
    /// and custom factors become id arrays, built-in controls and the operator are copied or
    /// mapped, and the authentication strength is resolved last because it may force the operator
    /// to AND.
    /// </summary>
    private async Task
        SetNativeGrantControlCapPropsAsync(GraphObject policy,
                                           GraphObject controls,
                                           Request request)
    {
        // Terms of use are written only when the flat collection is non-null; unlike SetNativeIds,
        // an explicit null does not clear the native array.
        SetNativeComplexProperty(policy,
                                 controls,
                                 "va_grantControlsTermsOfUse",
                                 "termsOfUse");
        SetNativeComplexProperty(policy,
                                 controls,
                                 "va_grantCustomControls",
                                 "customAuthenticationFactors");

        // Built-in controls are copied as they are, including an explicit null.
        SetNativeProperty(policy,
                          controls,
                          "va_grantBuiltInControls",
                          "builtInControls");

        // Only AND and OR map to native values. grantControlsRelationship.undefined, or any other
        // value, writes a null operator.
        if (policy.IsValueSet("va_grantControlsRelationship"))
        {
            // Stays null unless one of the two mapped cases matches; a missing value defaults to
            // undefined and also yields null.
            string? nativeValue = null;
            switch (policy.Get("va_grantControlsRelationship", grantControlsRelationship.undefined))
            {
                case grantControlsRelationship.requireAllControls:
                    nativeValue = "AND";
                    break;
                case grantControlsRelationship.requireOneOfControls:
                    nativeValue = "OR";
                    break;
            }

            // Written only when the flat relationship was set explicitly; otherwise an operator
            // already in the container is kept.
            controls.Set("operator",
                         nativeValue);
        }

        // Runs after the operator mapping so that EnforceAndOperator sees the operator that will
        // be sent.
        await SetNativeAuthStrengthAsync(policy, controls, request);
        
        //Remove controls if no controls but existing container
        RemoveEmptyContainer(policy,
                             "grantControls");
    }

    /// <summary>
    /// Replaces the expanded authenticationStrength object with the id carried by the bind
    /// property. A set flat value is resolved by path, then by display name; if neither finds a
    /// policy, a new one is created from the flat fields. Non-built-in strengths force the AND
    /// operator. When the flat value is not set, the existing native strength keeps its id.
    /// </summary>
    private async Task
        SetNativeAuthStrengthAsync(GraphObject policy,
                                   GraphObject controls,
                                   Request request)
    {
        // The expanded object is always removed before the bind property is written, so the
        // service never receives both forms.
        void RemoveStrengthProperty() => controls.Remove("authenticationStrength");

        if (policy.IsValueSet("va_authenticationStrength"))
        {
            // The flat value carries the id, path, name and the fields needed to create a policy;
            // a null value makes ResolveAuthStrengthAsync return null and leads to the create
            // branch.
            var authStrength = policy.Get<conditionalAccessAuthStrength>("va_authenticationStrength");
            var systemStrength = await ResolveAuthStrengthAsync(authStrength, request.Path.GetTenantId());
            RemoveStrengthProperty();
            if (systemStrength is not null)
            {
                //check if it's built-in
                bool isBuiltIn = systemStrength.Get<string>("policyType", null).Is("builtin");
                // Builtin strengths keep the operator as is, but their id is still set.
                if (!isBuiltIn)
                {
                    // We need to have "And" operator for grantControl
                    EnforceAndOperator(controls);
                }

                // The bind property receives the id of the resolved policy.
                controls.Set(CAPNativeGrantControls.Id,
                             systemStrength.GetId());
            }
            else
            {
                // Only reached when lookups by path and by name both failed;
                // CreateAuthStrengthByNameAsync returns null for built-in strengths, unnamed
                // strengths or strengths without allowed combinations.
                systemStrength = await CreateAuthStrengthByNameAsync(authStrength, request.Path.GetTenantId(), request);
                if (systemStrength is not null)
                {
                    // A newly created policy is never built-in, so the AND operator is enforced
                    // whenever creation succeeded.
                    EnforceAndOperator(controls);
                }

                //even if it's null CAP create will proceed without this property
                controls.Set(CAPNativeGrantControls.Id,
                             systemStrength?.GetId());
            }
        }
        else
        {
            // Taken from the incoming or stored expanded object before it is removed, so an update
            // that leaves the flat strength unset keeps the native reference.
            var existingStrengthId = controls.Get<GraphObject>("authenticationStrength")?.GetId();
            RemoveStrengthProperty();
            // If the flattened property was never set, an existing native strength is kept by id.
            if (existingStrengthId is not null)
            {
                controls.Set(CAPNativeGrantControls.Id, existingStrengthId);
            }
        }
    }

    /// <summary>
    /// Only an OR operator is replaced, with a warning; a null or AND operator stays as it is.
    /// </summary>
    private void EnforceAndOperator(GraphObject controls)
    {
        var oper = controls.Get<string>("operator",
                                        null);
        if (oper is not null &&
            oper.Is("OR"))
        {
            logger.Warn("Overriding grant controls operator due to auth strength presence");
            controls.Set("operator",
                         "AND");
        }
    }

    //SESSION CONTROLS
    //CAP -> Native
    private void
        SetNativeSessionControlCapProps(GraphObject policy,
                                        GraphObject controls)
    {
        // Each session control is copied verbatim when the flat property was set explicitly, an
        // explicit null included; unset properties keep the native value already in the container.
        SetNativeProperty(policy,
                          controls,
                          "va_sessionAppEnforcedRestrictions",
                          "applicationEnforcedRestrictions");
        SetNativeProperty(policy,
                          controls,
                          "va_sessionConditionalAccessAppControl",
                          "cloudAppSecurity");
        SetNativeProperty(policy,
                          controls,
                          "va_sessionSignInFrequency",
                          "signInFrequency");
        SetNativeProperty(policy,
                          controls,
                          "va_persistentBrowserSession",
                          "persistentBrowser");
        SetNativeProperty(policy,
                          controls,
                          "va_sessionDisableResilienceDefaults",
                          "disableResilienceDefaults");
        SetNativeProperty(policy,
                          controls,
                          "va_sessionContinuousAccessEvaluation",
                          "continuousAccessEvaluation");

        // If every session control is now empty, sessionControls is set to null on the policy
        // itself.
        RemoveEmptyContainer(policy,
                             "sessionControls");
    }

    /// <summary>
    /// Fills the flat properties on the returned item. The condition readers run only when
    /// conditions is present; the grant and session readers always run, so with a null container
    /// some selected flat properties are written as null and others stay unset.
    /// </summary>
    private async Task GetCapPropsAsync(GetObjectRequest request)
    {
        // A response without an item, such as a failed or empty get, leaves nothing to convert.
        var policy = request.GetResponse()?.Item;
        if (policy is null)
        {
            return;
        }

        var conditions = policy.Get<GraphObject>("conditions");
        if (conditions is not null)
        {
            // The tenant id comes from the request path and keeps both cache keys and lookup paths
            // scoped to one tenant.
            await GetApplicationPropsAsync(policy,
                conditions,
                request.Path.GetTenantId(),
                request.Attributes);
            await GetUserPropsAsync(policy,
                conditions,
                request.Path.GetTenantId(),
                request.Attributes);
            await GetClientApplicationPropsAsync(policy,
                conditions,
                request.Path.GetTenantId(),
                request.Attributes);
            await GetLocationPropsAsync(policy,
                conditions,
                request.Path.GetTenantId(),
                request.Attributes);
            GetDeviceProps(policy, conditions, request.Attributes);
            GetDevicePlatformProps(policy, conditions, request.Attributes);
        }

        var grantControls = policy.Get<GraphObject>("grantControls");
        // Passed even when null; GetGrantControlPropsAsync uses null-conditional reads throughout.
        await GetGrantControlPropsAsync(policy,
                                        grantControls,
                                        request.Path.GetTenantId(),
                                        request.Attributes);

        var sessionControls = policy.Get<GraphObject>("sessionControls");
        await GetSessionControlPropsAsync(policy, sessionControls, request.Attributes);
    }

    /// <summary>
    /// Converts conditions.applications into flat properties, each only when it is selected or the
    /// selection is default. App lists go through GetAppsAsync, so a missing native array becomes
    /// null and an empty one becomes an empty array.
    /// </summary>
    private async Task GetApplicationPropsAsync(GraphObject policy,
                                                GraphObject conditions,
                                                string tenantId,
                                                IQueryAttributes attributes)
    {
        var apps = conditions.Get<GraphObject>("applications");
        if (attributes.IsDefaultOrSelectedAnyOf("va_includedCloudApps"))
        {
            var appIds =
                apps?.Get<IEnumerable<string>>("includeApplications",
                                               null);

            var includedApps = await GetAppsAsync(appIds,
                                                  tenantId);
            
            // GetAppsAsync returns null when the native array is missing, so the flat property is
            // explicitly set to null.
            policy.Set("va_includedCloudApps", includedApps?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedCloudApps"))
        {
            var apIds =
                apps?.Get<IEnumerable<string>>("excludeApplications",
                                               null);

            var excludedApps = await GetAppsAsync(apIds,
                                                  tenantId);
            
            policy.Set("va_excludedCloudApps", excludedApps?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedUserActions"))
        {
            var userActions =
                apps?.Get<IEnumerable<string>>("includeUserActions",
                                               null);

            // User actions are set only when non-empty and need no lookup; AllocateUserAction adds
            // labels for known URNs.
            if (userActions is not null && userActions.Any())
            {
                policy.Set("va_includedUserActions",
                           userActions.Select(c => AllocateUserAction(c))
                                      .ToArray());
            }
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedAuthenticationContexts"))
        {
            var authContexts =
                apps?.Get<IEnumerable<string>>("includeAuthenticationContextClassReferences",
                                               null);

            // Contexts are only looked up and set when the native list is non-empty; otherwise the
            // flat property stays unset.
            if (authContexts is not null && authContexts.Any())
            {
                var contexts = await GetAuthContextsAsync(authContexts,
                                                          tenantId);

                policy.Set("va_includedAuthenticationContexts",
                           contexts?.ToArray());
            }
        }
    }

    /// <summary>
    /// Converts grantControls into flat properties. Built-in controls are copied, custom factors
    /// become placeholder links, terms of use are resolved to agreements, the strength is converted
    /// by AllocateAuthStrengthPolicy, and the operator is mapped back to the relationship value.
    /// </summary>
    private async Task GetGrantControlPropsAsync(GraphObject policy,
                                                 GraphObject? controls,
                                                 string tenantId,
                                                 IQueryAttributes attributes)
    {
        SetPolicyProperty(policy,
                          controls,
                          attributes,
                          "va_grantBuiltInControls",
                          "builtInControls");

        if (attributes.IsDefaultOrSelectedAnyOf("va_grantCustomControls"))
        {
            var customControls =
                controls?.Get<IEnumerable<string>>("customAuthenticationFactors",
                                                   null);

            // Custom factors are not looked up; each id becomes a link whose path and type are
            // "undefined".
            if (customControls is not null && customControls.Any())
            {
                policy.Set("va_grantCustomControls",
                           customControls.Select(c => AllocateCustomGrantControl(c))
                                         .ToArray());
            }
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_grantControlsTermsOfUse"))
        {
            var agreementIds =
                controls?.Get<IEnumerable<string>>("termsOfUse",
                                                   null);

            // Agreements are resolved only for a non-empty id list; otherwise the flat property
            // stays unset.
            if (agreementIds is not null && agreementIds.Any())
            {
                var agreements = await GetAgreementsAsync(agreementIds,
                                                          tenantId);

                policy.Set("va_grantControlsTermsOfUse",
                           agreements?.ToArray());
            }
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_authenticationStrength"))
        {
            var authenticationStrength =
                controls?.Get<GraphObject>("authenticationStrength",
                                           null);

            // A missing strength or one with an empty id gives null here, so the flat property is
            // always written when it is selected.
            policy.Set("va_authenticationStrength", AllocateAuthStrengthPolicy(authenticationStrength, tenantId), true);
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_grantControlsRelationship"))
        {
            var operatorNative =
                controls?.Get<string>("operator",
                                      null);
            // A null operator leaves the flat relationship unset. "AND" and "OR" match
            // case-insensitively; any other text maps to undefined.
            if (operatorNative is not null)
            {
                var capOperator = grantControlsRelationship.undefined;
                if (String.Compare(operatorNative,
                                   "AND",
                                   StringComparison.OrdinalIgnoreCase) == 0)
                {
                    capOperator = grantControlsRelationship.requireAllControls;
                }
                else if (String.Compare(operatorNative,
                                   "OR",
                                   StringComparison.OrdinalIgnoreCase) == 0)
                {
                    capOperator = grantControlsRelationship.requireOneOfControls;
                }
                
                policy.Set("va_grantControlsRelationship", capOperator);
            }
        }
    }

    /// <summary>
    /// Copies the six session controls from the native container to their flat names without any
    /// lookup; with a null container, every selected one is written as null.
    /// </summary>
    private Task GetSessionControlPropsAsync(
        GraphObject policy,
        GraphObject? controls,
        IQueryAttributes attributes)
    {
        void SetSesionPolicyProperty(string capProperty,
                                     string nativeProperty)
        {
            SetPolicyProperty(policy,
                              controls,
                              attributes,
                              capProperty,
                              nativeProperty);
        }

        SetSesionPolicyProperty("va_sessionAppEnforcedRestrictions",
                                "applicationEnforcedRestrictions");
        SetSesionPolicyProperty("va_sessionConditionalAccessAppControl",
                                "cloudAppSecurity");
        SetSesionPolicyProperty("va_sessionSignInFrequency",
                                "signInFrequency");
        SetSesionPolicyProperty("va_persistentBrowserSession",
                                "persistentBrowser");
        SetSesionPolicyProperty("va_sessionDisableResilienceDefaults",
                                "disableResilienceDefaults");
        SetSesionPolicyProperty("va_sessionContinuousAccessEvaluation",
                                "continuousAccessEvaluation");

        // Works synchronously and returns a completed task so it can be awaited like the other
        // readers.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the other readers, both flat properties stay unset when conditions has no
    /// clientApplications container, rather than being written as null.
    /// </summary>
    private async Task GetClientApplicationPropsAsync(GraphObject policy,
                                                      GraphObject conditions,
                                                      string tenantId,
                                                      IQueryAttributes attributes)
    {
        var apps = conditions.Get<GraphObject>("clientApplications");

        if (apps is not null &&
            attributes.IsDefaultOrSelectedAnyOf("va_includedServicePrincipals"))
        {
            var incSp =
                apps?.Get<IEnumerable<string>>("includeServicePrincipals",
                                               null);
            // Service principals are looked up by object id here, not by appId as for cloud apps.
            var incServicePrincipals = await GetPrincipalsAsync(incSp,
                                                                tenantId);

            policy.Set("va_includedServicePrincipals", incServicePrincipals?.ToArray());
        }

        if (apps is not null &&
            attributes.IsDefaultOrSelectedAnyOf("va_excludedServicePrincipals"))
        {
            var excSp =
                apps?.Get<IEnumerable<string>>("excludeServicePrincipals",
                                               null);
            var excServicePrincipals = await GetPrincipalsAsync(excSp,
                                                                tenantId);

            policy.Set("va_excludedServicePrincipals", excServicePrincipals?.ToArray());
        }
    }

    /// <summary>
    /// Device states are mapped by AllocateDevicestate without any lookup; a missing native array
    /// writes null for the selected flat property.
    /// </summary>
    private void GetDeviceProps(GraphObject policy,
                                GraphObject conditions,
                                IQueryAttributes attributes)
    {
        var devices = conditions.Get<GraphObject>("devices");
        if (attributes.IsDefaultOrSelectedAnyOf("va_includedDevicesStates"))
        {
            var incDevices =
                devices?.Get<IEnumerable<string>>("includeDevices",
                                                  null);

            var incDeviceStates = incDevices?
                                  .Select(c => AllocateDevicestate(c));
            policy.Set("va_includedDevicesStates", incDeviceStates?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedDeviceStates"))
        {
            var excDevices =
                devices?.Get<IEnumerable<string>>("excludeDevices",
                                                  null);

            var excDeviceStates = excDevices?.Select(c => AllocateDevicestate(c));
            policy.Set("va_excludedDeviceStates", excDeviceStates?.ToArray());
        }

        // The device filter object is copied back as it is under its flat name.
        SetPolicyProperty(policy,
                          devices,
                          attributes,
                          "va_deviceFilter",
                          "deviceFilter");
    }

    /// <summary>
    /// Platform names are plain strings and are copied into arrays without conversion; a missing
    /// platforms container writes null for the selected properties.
    /// </summary>
    private void GetDevicePlatformProps(GraphObject policy,
                                        GraphObject conditions,
                                        IQueryAttributes attributes)
    {
        var platforms =
            conditions.Get<GraphObject>("platforms");

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedDevicePlatforms"))
        {
            var incPlatforms =
                platforms?.Get<IEnumerable<string>>("includePlatforms",
                                                    null);

            policy.Set("va_includedDevicePlatforms", incPlatforms?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedDevicePlatforms"))
        {
            var excPlatforms =
                platforms?.Get<IEnumerable<string>>("excludePlatforms",
                                                    null);

            policy.Set("va_excludedDevicePlatforms", excPlatforms?.ToArray());
        }
    }

    //CAP->Native
    private void SetDevicePlatformProps(GraphObject policy,
                                        GraphObject conditions)
    {
        // Each platform list is written only when its flat value is non-null; the platforms
        // container is then removed if nothing in it is non-empty.
        SetConditionContainerProperty(policy,
                                      conditions,
                                      "platforms",
                                      "va_includedDevicePlatforms",
                                      "includePlatforms");
        SetConditionContainerProperty(policy,
                                      conditions,
                                      "platforms",
                                      "va_excludedDevicePlatforms",
                                      "excludePlatforms");

        RemoveEmptyContainer(conditions,
                             "platforms");
    }

    /// <summary>
    /// Converts conditions.users into flat properties. Users, groups and roles are resolved to
    /// links through GetEntitiesAsync; guest types are copied raw; external tenants are read from
    /// the same guest containers and resolved by tenant id.
    /// </summary>
    private async Task GetUserPropsAsync(GraphObject policy,
                                         GraphObject conditions,
                                         string tenantId,
                                         IQueryAttributes attributes)
    {
        var users = conditions.Get<GraphObject>("users");
        if (attributes.IsDefaultOrSelectedAnyOf("va_includedUsers"))
        {
            var inUsers = users?.Get<IEnumerable<string>>("includeUsers",
                                                          null);
            // Well-known values such as All, None or GuestsOrExternalUsers are not GUIDs, so they
            // skip the search and get their names from AllocateUnresolvedUser.
            var includeUsers = await GetUsersAsync(inUsers,
                                                 tenantId);

            policy.Set("va_includedUsers", includeUsers?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedUsers"))
        {
            var exUsers = users?.Get<IEnumerable<string>>("excludeUsers",
                                                          null);
            var excludeUsers = await GetUsersAsync(exUsers,
                                                 tenantId);

            policy.Set("va_excludedUsers", excludeUsers?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedGroups"))
        {
            var incGroups = users?.Get<IEnumerable<string>>("includeGroups",
                                                            null);
            var includeGroups = await GetGroupsAsync(incGroups,
                                                   tenantId);

            policy.Set("va_includedGroups", includeGroups?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedGroups"))
        {
            var exGroups = users?.Get<IEnumerable<string>>("excludeGroups",
                                                           null);
            var excludeGroups = await GetGroupsAsync(exGroups,
                                                   tenantId);

            policy.Set("va_excludedGroups", excludeGroups?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedRoles"))
        {
            var incRoles = users?.Get<IEnumerable<string>>("includeRoles",
                                                           null);
            // Role ids are resolved against directory role templates, one request per id, see
            // GetRoleTemplatesAsync.
            var includeRoles = await GetRoleTemplatesAsync(incRoles,
                                                         tenantId);

            policy.Set("va_includedRoles", includeRoles?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedRoles"))
        {
            var exRoles = users?.Get<IEnumerable<string>>("excludeRoles",
                                                          null);
            var excludeRoles = await GetRoleTemplatesAsync(exRoles,
                                                         tenantId);

            policy.Set("va_excludedRoles", excludeRoles?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedGuestsOrExternalUsers"))
        {
            var incGuestConditions =
                users?.Get<GraphObject>("includeGuestsOrExternalUsers",
                                        null);
            // Guest types are returned as the raw native value, with no link conversion.
            var incGuests = incGuestConditions?.Get("guestOrExternalUserTypes");
            policy.Set("va_includedGuestsOrExternalUsers", incGuests);
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedGuestsOrExternalUsers"))
        {
            var excGuestConditions =
                users?.Get<GraphObject>("excludeGuestsOrExternalUsers",
                                        null);
            var excGuests = excGuestConditions?.Get("guestOrExternalUserTypes");
            policy.Set("va_excludedGuestsOrExternalUsers", excGuests);
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedExternalUserTenants"))
        {
            // Tenants come from the same includeGuestsOrExternalUsers container whose types are
            // read above; only its externalTenants part is used here.
            var incExTenantsCondition =
                users?.Get<GraphObject>("includeGuestsOrExternalUsers",
                                        null);

            var inclExtTenants = await GetExternalTenantsAsync(incExTenantsCondition,
                                                               tenantId);
            policy.Set("va_includedExternalUserTenants", inclExtTenants);
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedExternalUserTenants"))
        {
            var excExTTCondition =
                users?.Get<GraphObject>("excludeGuestsOrExternalUsers",
                                        null);

            var exclExtTenants = await GetExternalTenantsAsync(excExTTCondition,
                                                               tenantId);
            policy.Set("va_excludedExternalUserTenants", exclExtTenants);
        }
    }

    /// <summary>
    /// Converts named location ids in conditions.locations into links, each only when selected or
    /// default.
    /// </summary>
    private async Task GetLocationPropsAsync(
        GraphObject policy,
        GraphObject conditions,
        string tenantId,
        IQueryAttributes attributes)
    {
        var locations = conditions.Get<GraphObject>("locations");

        if (attributes.IsDefaultOrSelectedAnyOf("va_includedLocations"))
        {
            var incLocations =
                locations?.Get<IEnumerable<string>>("includeLocations",
                                                    null);

            // Non-GUID ids such as All or AllTrusted skip the search and are labelled by
            // AllocateUnresolvedLocation.
            var includeLoctions = await GetLocationsAsync(incLocations,
                                                          tenantId);

            policy.Set("va_includedLocations", includeLoctions?.ToArray());
        }

        if (attributes.IsDefaultOrSelectedAnyOf("va_excludedLocations"))
        {
            var exLocations =
                locations?.Get<IEnumerable<string>>("excludeLocations",
                                                    null);
            var excLoctions = await GetLocationsAsync(exLocations,
                                                      tenantId);
            
            policy.Set("va_excludedLocations", excLoctions?.ToArray());
        }
    }

    /// <summary>
    /// Looks up cloud apps as service principals filtered by appId, because the native arrays hold
    /// application ids; AllocateApp sets the link id to appId so results can be matched to the
    /// requested ids and cached under them.
    /// </summary>
    private Task<IEnumerable<conditionalAccessApplication>?> GetAppsAsync(IEnumerable<string>? appIds,
                                                                          string tenantId)
    {
        return GetEntitiesAsync<conditionalAccessApplication>(
            appIds,
            tenantId,
            filteredIds => SearchEntitiesAsync(filteredIds,
                                               tenantId,
                                               "servicePrincipals",
                                               "appId",
                                               principalAppProps),
            AllocateApp,
            AllocateUnresolvedApp,
            principalCacheTimeout);
    }

    /// <summary>
    /// Users are searched by object id and cached for three hours; non-GUID ids fall through to
    /// AllocateUnresolvedUser.
    /// </summary>
    private Task<IEnumerable<conditionalAccessEntityLink>?> GetUsersAsync(IEnumerable<string>? ids,
                                                                          string tenantId)
    {
        return GetEntitiesAsync(
            ids,
            tenantId,
            filteredIds => SearchEntitiesAsync(filteredIds,
                                               tenantId,
                                               "users",
                                               "id",
                                               commonEntityProps),
            AllocateEntityLink,
            AllocateUnresolvedUser,
            userCacheTimeout);
    }

    /// <summary>
    /// Named locations are searched under conditionalAccess/namedLocations and share the user cache
    /// lifetime.
    /// </summary>
    private Task<IEnumerable<conditionalAccessEntityLink>?>
        GetLocationsAsync(IEnumerable<string>? ids,
                          string tenantId)
    {
        return GetEntitiesAsync(
            ids,
            tenantId,
            filteredIds => SearchEntitiesAsync(filteredIds,
                                               tenantId,
                                               "conditionalAccess/namedLocations",
                                               "id",
                                               commonEntityProps),
            AllocateEntityLink,
            AllocateUnresolvedLocation,
            userCacheTimeout);
    }

    /// <summary>
    /// Groups are searched by object id and cached for groupCacheTimeout.
    /// </summary>
    private Task<IEnumerable<conditionalAccessEntityLink>?>
        GetGroupsAsync(IEnumerable<string>? ids,
                       string tenantId)
    {
        return GetEntitiesAsync(
            ids,
            tenantId,
            filteredIds => SearchEntitiesAsync(filteredIds,
                                               tenantId,
                                               "groups",
                                               "id",
                                               commonEntityProps),
            AllocateEntityLink,
            AllocateUnresolvedGroup,
            groupCacheTimeout);
    }

    /// <summary>
    /// Service principals by object id share the principal cache lifetime with cloud apps; both use
    /// the same cap_{id}_{tenant} key form, so a cache entry is found only by the id it was stored
    /// under.
    /// </summary>
    private Task<IEnumerable<conditionalAccessEntityLink>?>
        GetPrincipalsAsync(IEnumerable<string>? ids,
                           string tenantId)
    {
        return GetEntitiesAsync(
            ids,
            tenantId,
            filteredIds => SearchEntitiesAsync(filteredIds,
                                               tenantId,
                                               "servicePrincipals",
                                               "id",
                                               commonEntityProps),
            AllocateEntityLink,
            AllocateUnresolvedPrincipal,
            principalCacheTimeout);
    }

    /// <summary>
    /// Role templates are fetched one at a time by path under directoryRoleTemplates rather than
    /// through a filtered search, and are cached permanently.
    /// </summary>
    private Task<IEnumerable<conditionalAccessEntityLink>?>
        GetRoleTemplatesAsync(IEnumerable<string>? ids,
                              string tenantId)
    {
        var rolesPath = GraphPath.Build(GraphPath.MsGraphTenants,
                                        tenantId,
                                        "directoryRoleTemplates");
        return GetEntitiesAsync(ids,
                                tenantId,
                                async filteredIds =>
                                {
                                    // Each id gets its own TryGetAsync call, grouped through
                                    // PartitionAsync with 5; ids that return null are dropped and
                                    // later become placeholders through AllocateUnresolvedRole.
                                    var roles = (await filteredIds.PartitionAsync(5,
                                                                id => requestService.TryGetAsync(GraphPath.Build(rolesPath,
                                                                                            id),
                                                                                commonEntityProps)))
                                        .Where(r => r is not null);
                                    // A shortfall is only logged; the missing roles are still
                                    // filled in by the fallback step of GetEntitiesAsync.
                                    if (roles.Count() != filteredIds.Count())
                                    {
                                        logger.Warn($"CAP: role templates not found. " +
                                                    $"Requested: {filteredIds.Count()} " +
                                                    $"Found: {roles.Count()}");
                                    }

                                    return roles.ToArray();
                                },
                                AllocateEntityLink,
                                AllocateUnresolvedRole,
                                roleCacheTimeout);
    }

    /// <summary>
    /// Converts a native guest container's externalTenants into flat tenant entries. A missing
    /// container or externalTenants gives null; "all" gives one fixed entry; "enumerated" resolves
    /// each member tenant id. Any other membershipKind also returns null.
    /// </summary>
    private async Task<IEnumerable<conditionalAccessExternalTenant>?>
    GetExternalTenantsAsync(GraphObject? nativeExternalUsers,
                            string tenantId)
    {
        if (nativeExternalUsers is null)
        {
            return null;
        }

        var nativeExternalTenants =
            nativeExternalUsers.Get<GraphObject>("externalTenants",
                                                 null);

        if (nativeExternalTenants is null)
        {
            return null;
        }

        IEnumerable<conditionalAccessExternalTenant>? externalTenants = null;
        var membershipKind =
            nativeExternalTenants.Get("membershipKind")?.ToString();
        // The all form is returned directly without any lookup or caching.
        if (membershipKind.Is("all"))
        {
            //CAP only supports the next behaviour: 
            //[
            //..."includeExternalTenants": {
            //    "@odata.type": "#microsoft.graph.conditionalAccessAllExternalTenants",
            //    "membershipKind": "all"
            //},
            //]
            //and ignores any other identifier alongside "all" value
            //also results in:
            //"externalTenants": [
            //        {
            //            "membershipKind": "all"
            //        }
            //]
            externalTenants = new[]
                              {
                                  new conditionalAccessExternalTenant
                                  {
                                      // Both id and name derive from the membershipKind text, with
                                      // the name passed through Pascalize.
                                      id = membershipKind,
                                      name = membershipKind.Pascalize()
                                  },
                              };
        }
        else if (membershipKind.Is("enumerated"))
        {
            // For the enumerated form, members holds the external tenant ids that are resolved
            // below.
            var ids =
                nativeExternalTenants.Get<IEnumerable<string>>("members");
            // Path to the findTenantInformationByTenantId function, called once per tenant id with
            // that id as its parameter.
            var relationPath =
                GraphPath.Build(GraphPath.MsGraphTenants,
                                tenantId,
                                "tenantRelationships",
                                "microsoft.graph.findTenantInformationByTenantId");

            externalTenants = await GetEntitiesAsync(ids,
                                                     tenantId,
                                                     async filteredIds =>
                                                     {
                                                         // /microsoft.graph.findTenantInformationByTenantId(tenantId='')
                                                         var customerTenantNodesResults = await filteredIds.PartitionAsync(5,
                                                             async id =>
                                                             {
                                                                 // Each lookup catches its own errors and returns
                                                                 // null, so a failing tenant id only loses its own
                                                                 // entry instead of aborting the whole batch.
                                                                 try
                                                                 {
                                                                     var parameters =
                                                                         new Dictionary<string, object> {["tenantId"] = id};
                                                                     return await
                                                                                (requestService.ExecuteActionAsync(
                                                                                    relationPath,
                                                                                    parameters)
                                                                                ) as
                                                                                GraphObject;
                                                                 }
                                                                 catch (Exception e)
                                                                 {
                                                                     logger.Warn("CAP: tenant lookup failed: " +
                                                                                 id + " Error: " +
                                                                                 e.Message);
                                                                     return null;
                                                                 }
                                                             });

                                                         // Failed or empty lookups are filtered out here;
                                                         // their ids receive AllocateUnresolvedTenant
                                                         // placeholders from GetEntitiesAsync.
                                                         var customerTenantNodes =
                                                             customerTenantNodesResults.Where(r =>
                                                                                                  r is not null) ?? [];

                                                         if (customerTenantNodes.Count() !=
                                                             filteredIds.Count())
                                                         {
                                                             logger.Warn("CAP: tenants not found. " +
                                                                         $"Requested: {filteredIds.Count()} " +
                                                                         $"Found: {customerTenantNodes.Count()}");
                                                         }

                                                         return customerTenantNodes.ToArray();
                                                     },
                                                     AllocateTenant,
                                                     AllocateUnresolvedTenant,
                                                     tenantCacheTimeout);
        }

        // Materialized so the flat property holds an array rather than a deferred query.
        return externalTenants?.ToArray();
    }

    /// <summary>
    /// Authentication contexts are searched by id under
    /// identity/conditionalAccess/authenticationContextClassReferences with no explicit property
    /// list, and filterGuids is false, so ids that are not GUIDs are still looked up.
    /// </summary>
    private Task<IEnumerable<conditionalAccessEntityLink>?>
        GetAuthContextsAsync(IEnumerable<string>? contextIds,
                             string tenantId)
    {
        return GetEntitiesAsync(contextIds,
                                tenantId,
                                filteredIds => SearchEntitiesAsync(filteredIds,
                                                                   tenantId,
                                                                   "identity/conditionalAccess/authenticationContextClassReferences",
                                                                   "id"),
                                AllocateEntityLink,
                                AllocateUnresolvedContext,
                                authCtxTimeout,
                                false);
    }

    /// <summary>
    /// Agreements under identityGovernance/termsOfUse/agreements are searched by id and use the
    /// principal cache lifetime.
    /// </summary>
    private Task<IEnumerable<conditionalAccessEntityLink>?>
    GetAgreementsAsync(IEnumerable<string>? ids,
                       string tenantId)
    {
        return GetEntitiesAsync(
            ids,
            tenantId,
            filteredIds => SearchEntitiesAsync(filteredIds,
                                               tenantId,
                                               "identityGovernance/termsOfUse/agreements",
                                               "id",
                                               commonEntityProps),
            AllocateEntityLink,
            AllocateUnresolvedAgreement,
            principalCacheTimeout);
    }

    /// <summary>
    /// Builds the flat strength value from a native expanded authenticationStrength object. It
    /// returns null when the object or its id is missing or empty; otherwise it carries the name
    /// (falling back to the id), the path under policies/authenticationStrengthPolicies, the
    /// description, a builtin flag, allowedCombinations and requirementsSatisfied, which are the
    /// fields CreateAuthStrengthByNameAsync needs.
    /// </summary>
    private conditionalAccessAuthStrength? AllocateAuthStrengthPolicy(
        GraphObject? nativeStrengthPolicy,
        string tenantId)
    {
        var id = nativeStrengthPolicy?.GetId();

        // Return null if the id is null or empty
        if (id.IsEmpty())
        {
            return null;
        }

        // Initialize the CAP object with id and linkType
        var capObject = new conditionalAccessAuthStrength
        {
            linkType = "microsoft.graph.authenticationStrengthPolicy",
            objectName = nativeStrengthPolicy!.GetDisplayName() ?? id, // Fallback to id if the display name is null
            objectPath = GraphPath.Build(GraphPath.MsGraphTenants,
                                         tenantId,
                                         "policies/authenticationStrengthPolicies",
                                         id),
            id = id,
            description = nativeStrengthPolicy.Get<string?>(
                "description",
                null),
            builtin = nativeStrengthPolicy.Get<string>("policyType",
                                                       null)
                                          ?.Is("builtin") ?? false
        };

        // Get the collection of allowed combinations
        var allowedCombinations =
            nativeStrengthPolicy.GetCollection("allowedCombinations")?.Select(c => c.ToString()!)
                                .ToArray();

        // If allowedCombinations is not null and contains items, add the link
        if (allowedCombinations != null && allowedCombinations.Any())
        {
            // Left unset for an empty or missing list; CreateAuthStrengthByNameAsync will then
            // refuse to create a policy from this value.
            capObject.allowedCombinations = allowedCombinations;
        }

        // Stored as text, whatever type the native value has.
        capObject.requirementsSatisfied = nativeStrengthPolicy.Get("requirementsSatisfied")?.ToString();
        
        // Return the populated CAP object
        return capObject;
    }

    /// <summary>
    /// Finds the native strength for a flat value. A null value or an empty id returns null without
    /// any lookup; otherwise the stored objectPath is read directly, and only when that fails and a
    /// name is present is a search by display name tried.
    /// </summary>
    private async Task<GraphObject?> ResolveAuthStrengthAsync(conditionalAccessAuthStrength? link,
                                                              string tenatId)
    {
        if (link is null)
        {
            return null;
        }

        GraphObject? resolved = null;
        if (!link.id.IsEmpty())
        {
            // Uses the path carried in the flat value, not one rebuilt from the id and tenant, so
            // the path must point to an existing policy for this lookup to succeed.
            resolved = await this.requestService.TryGetAsync(link.objectPath,
                                                              null,
                                                              null,
                                                              ExecutionFlow.Direct);
            if (resolved is null && link.objectName is not null)
            {
                logger.Warn("Unable to get auth strength policy by id " + link.objectName + " " + link.id);
                resolved = await ResolveAuthStrengthByNameAsync(link.objectName, tenatId);
            }
        }

        return resolved;
    }

    /// <summary>
    /// Tries to find an existing auth strength policy on the tenant by name and reuse it.
    /// The "name" in this case being the string value of the display name property.
    /// </summary>
    private async Task<GraphObject?> ResolveAuthStrengthByNameAsync(
        string name,
        string tenantId)
    {
        // An empty name returns null at once, which sends the caller to the create branch.
        if (name.IsEmpty())
        {
            return null;
        }

        try
        {
            var authURI = GraphPath.Build(GraphPath.MsGraphTenants,
                tenantId,
                "policies/authenticationStrengthPolicies");
            // Single quotes are doubled for the filter literal, e.g. O'Neil becomes displayName eq
            // 'O''Neil'. When several policies share the name, the first result is used.
            return (await this.requestService.SearchAllAsync(authURI,
                    null,
                    new[] { new FilterOption($"displayName eq '{name.Replace("'", "''")}'") },
                    ExecutionFlow.Direct))
                .FirstOrDefault();
        }
        catch (Exception e)
        {
            // A failed search is logged and treated as not found, so the caller then tries to
            // create the strength.
            logger.Warn("CAP: failed to find auth strength by name: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Creates a new strength policy from the flat value and reports the outcome on the request. It
    /// returns null without calling the service when the value has no name, is built-in or has no
    /// allowed combinations; a failed create is logged, reported as an error and also returns null.
    /// </summary>
    private async Task<GraphObject?> CreateAuthStrengthByNameAsync(
        conditionalAccessAuthStrength? strength,
        string tenantId,
        Request request)
    {
        //we need to make sure the name is not empty and the strength is not builtin since builtin ones are readonly
        var name = strength?.objectName;
        // A null strength leaves name null, and the empty check is evaluated before strength! is
        // dereferenced.
        if (name.IsEmpty() ||
            strength!.builtin ||
            strength.allowedCombinations is null ||
            !strength.allowedCombinations.Any())
        {
            return null;
        }

        try
        {
            // Only name, description, allowed combinations and requirementsSatisfied are copied;
            // the flat id and path are not sent.
            var left = new GraphObject();
            left.Set("displayName", name);
            left.Set("description", strength.description);
            left.Set("allowedCombinations",
                     strength.allowedCombinations);
            left.Set("requirementsSatisfied",
                     strength.requirementsSatisfied);

            var authURI = GraphPath.Build(GraphPath.MsGraphTenants,
                                          tenantId,
                                          "policies/authenticationStrengthPolicies");
            var newPolicy = await requestService.CreateAsync(authURI, left, ExecutionFlow.Direct);
            if (newPolicy is not null)
            {
                // An informational message tied to va_authenticationStrength is reported only when
                // the create returned an object.
                await request.ReportMessageAsync(true,
                                                 Messages.Office_CapAuthStrengthCreationSucceeded.SafeFormat(name),
                                                 severity.informational,
                                                 "va_authenticationStrength");
            }
            return newPolicy;
        }
        catch (Exception e)
        {
            logger.Warn("CAP: failed to create auth strength " + name + ": " + e.Message);
            await request.ReportMessageAsync(true,
                                             Errors.Office_CapAuthStrengthCreationFailed.SafeFormat(name, e.Message),
                                             severity.error,
                                             "va_authenticationStrength");
            return null;
        }
    }

    /// <summary>
    /// Searches an entity set under the tenant for the given ids with OR filters on idProperty. Ids
    /// are grouped 15 per filter and the groups are sent through PartitionAsync with 3; e.g. 31 ids
    /// give three filters of 15, 15 and 1 ids. The pages of results are flattened into one array,
    /// which holds only the entities that were found.
    /// </summary>
    private async Task<GraphObject?[]> SearchEntitiesAsync(IEnumerable<string> ids,
                                                           string tenantId,
                                                           string entitySet,
                                                           string idProperty,
                                                           params string[] props)
    {
        var path = GraphPath.Build(GraphPath.MsGraphTenants,
                                   tenantId,
                                   entitySet);

        const string query = " or ";

        // Single quotes in ids are doubled so each id stays a valid filter literal.
        var searchResponse = (await ids.Batch(15)
                                       .PartitionAsync(3,
                                                       chunk =>
                                                           requestService.SearchAllAsync(path,
                                                               props,
                                                               new[]
                                                               {
                                                                   new FilterOption(string.Join(query,
                                                                                    chunk.Select(id => $"{idProperty} eq '{id?.Replace("'", "''")}'")))
                                                               })))
                              .SelectMany(c => c)
                              .ToArray();


        // Logs found versus requested counts; missing items are not treated as errors here, they
        // become placeholders in GetEntitiesAsync.
        logger.Debug($"CAP: found {searchResponse.Length} of {ids.Count()} items under {entitySet}");

        return searchResponse;
    }

    // Resolves CAP entities from the cache first,
    // since it's faster and doesn't take the Graph API quota
    private async Task<IEnumerable<T>?> GetEntitiesAsync<T>(
        IEnumerable<string>? ids,
        string tenantId,
        Func<IEnumerable<string>, Task<GraphObject?[]>> searcher,
        Func<GraphObject, T> converter,
        Func<string, T> unresolvedConverter,
        TimeSpan cacheTimeout,
        bool filterGuids = true)
        where T : conditionalAccessPolicyEntry, new()
    {
        // A null id list returns null, so callers write the flat property as null; an empty list
        // returns an empty list without touching the cache or the service.
        if (ids is null)
        {
            return null;
        }

        var result = new List<T>();
        if (!ids.Any())
        {
            return result;
        }

        var entityIds = ids;

        // With filtering on, only distinct ids that parse as a GUID other than Guid.Empty are
        // looked up. Well-known values such as All or None never reach the cache or the search and
        // are handled by the fallback step.
        if (filterGuids)
        {
            entityIds = ids.Where(item =>
                                      Guid.TryParse(item,
                                                    out var g) &&
                                      g != Guid.Empty).Distinct().ToArray();
        }

        if (entityIds.Any())
        {
            // Cache key is cap_{id}_{tenantId}; the cached entry is passed through Clone before it
            // is added to the result.
            T? Extractor(string c) =>
                this.cacheService.Get<T?>($"cap_{c}_{tenantId}")
                    ?.Clone<T>();

            //1) search a cached items
            var cached = entityIds.Select(Extractor)
                                  .Where(c => c is not null)
                                  .ToArray();

            // Ids matched by a cached entry, compared with IsIdEqual, are removed from the list
            // still to be searched.
            if (cached.Any())
            {
                result.AddRange(cached!);
                entityIds = entityIds
                            .Where(_ => !cached.Any(c => c!.id.IsIdEqual(_)))
                            .ToArray();
            }
        }

        if (entityIds.Any())
        {
            // 2) search normally
            try
            {
                // Every search result is converted, even one whose id matches none of the
                // requested ids; only matched entities are cached below.
                IEnumerable<T?> searchedEntities = (await searcher(entityIds))
                    .Select(c => converter(c!));

                foreach (var foundEntity in searchedEntities)
                {
                    // The requested id form is used in the cache key, so later reads with that
                    // same id hit the entry.
                    var id = entityIds.FirstOrDefault(c => foundEntity!.id.IsIdEqual(c));
                    if (id is {})
                    {
                        // The MaxValue sentinel selects permanent storage; any other lifetime is
                        // set as an absolute expiry.
                        if (cacheTimeout == TimeSpan.MaxValue)
                        {
                            this.cacheService.SetPermanent(
                                $"cap_{id}_{tenantId}",
                                foundEntity!.Clone<T>());
                        }
                        else
                        {
                            this.cacheService.SetAbsolute(
                                $"cap_{id}_{tenantId}",
                                foundEntity!.Clone<T>(),
                                cacheTimeout);
                        }
                    }
                }

                // Search failures are caught and logged, so every id left unresolved falls through
                // to the placeholder step instead of failing the read.
                result.AddRange(searchedEntities!);
            }
            // 3) if error report it and...
            catch (Exception e)
            {
                logger.Warn("Unable to resolve CAP entity",
                        e);
            }
        }

        // 4) use the fallback to keep the values
        var notResolved = ids.Where(_ => !result.Any(u =>
        {
            return u is not null && u.id.IsIdEqual(_);
        }));
        
        // Every id from the original list, including ids filtered out above, that matches no
        // result gets a placeholder. Example: ids [All, g1] with g1 found give [link g1,
        // placeholder All]. The order is cached entries, then search results, then placeholders,
        // not the order of the input.
        result.AddRange(notResolved.Select(unresolvedConverter));

        return result;
    }

    /// <summary>
    /// Reads a flat list of links and writes its distinct non-null ids to the native target. An
    /// explicitly set null or missing list writes an empty array to clear the target; an unset
    /// property leaves it untouched. Example: [{id:u1},{id:u1},{id:null}] gives [u1].
    /// </summary>
    private void
        SetNativeIds(GraphObject policy,
                     GraphObject parent,
                     string containterProperty,
                     string sourcePropertyName,
                     string targetPropertyName)
    {
        var sourceValue = policy.GetAsGraphCollection(sourcePropertyName)
                                ?.Select(c => c.GetId())
                                .Where(c => c is not null)
                                .Distinct()
                                .ToArray();
        
        if (sourceValue is null && policy.IsValueSet(sourcePropertyName))
        {
            logger.Info($"Clearing {sourcePropertyName}. Policy: {policy!.ToString()}");
            SetNativeIds(parent,
                         containterProperty,
                         [],
                         targetPropertyName);
            return;
        }
        logger.Info($"Updating {sourcePropertyName}. Policy: {policy!.ToString()}");
        SetNativeIds(parent,
                     containterProperty,
                     sourceValue,
                     targetPropertyName);
    }
    
    /// <summary>
    /// Writes ids under parent.&lt;container&gt;.&lt;target&gt;, creating the container when
    /// needed. With null ids nothing changes unless cleanEmptyValues is true and the container
    /// exists, in which case the target is set to null. An empty array is written as it is unless
    /// cleanEmptyValues turns it into null.
    /// </summary>
    private void
        SetNativeIds(GraphObject parent,
                     string containterProperty,
                     string?[]? ids,
                     string targetPropertyName,
                     bool cleanEmptyValues = false)
    {
        var ctr = parent.Get<GraphObject>(containterProperty)!;
        if (ids is not null)
        {
            if (ctr is null)
            {
                ctr = new GraphObject();
                parent.Set(containterProperty, ctr);
            }

            if (cleanEmptyValues && !ids.Any())
            {
                ctr.Set(targetPropertyName, null, true);
            }
            else
            {
                ctr.Set(targetPropertyName, ids);
            }
        }
        else if (ctr is not null && cleanEmptyValues)
        {
            ctr.Set(targetPropertyName, null, true);
        }
    }

    /// <summary>
    /// Null or an empty IEnumerable&lt;object&gt; counts as empty. A string[] counts by covariance,
    /// but a string is not an IEnumerable&lt;object&gt; and a boxed false is not null, so both
    /// count as non-empty.
    /// </summary>
    private bool IsEmptyValue(object? value)
    {
        if (value is null)
        {
            return true;
        }

        if (value is IEnumerable<object> ienum &&
            !ienum.Any())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when the container is missing or the value is not of type T, because the cast
    /// uses as.
    /// </summary>
    private T? GetContainerPropertyValue<T>(GraphObject parent,
                                            string containterName,
                                            string propName) where T : class
    {
        var userContainer = parent.Get<GraphObject>(containterName);
        return userContainer?.Get(propName) as T;
    }

    /// <summary>
    /// Used to test whether a native user property is absent, null or an empty collection.
    /// </summary>
    private bool IsEmptyContainerValue(GraphObject parent,
                                       string containterName,
                                       string propName)
    {
        return IsEmptyValue(GetContainerPropertyValue<object>(parent,
                                                              containterName,
                                                              propName));
    }

    /// <summary>
    /// Sets the container to null on its parent when none of its properties holds a non-empty
    /// value. A container with no properties at all also counts as empty. Example: applications
    /// {includeApplications: [], excludeApplications: null} is removed.
    /// </summary>
    private void
        RemoveEmptyContainer(GraphObject parent,
                             string containterProperty)
    {
        var cont = parent.Get<GraphObject>(containterProperty);
        if (cont is not null)
        {
            bool allValuesAreEmpty = true;
            foreach (var name in cont.GetPropertyNames())
            {
                if (!IsEmptyValue(cont.Get(name)))
                {
                    allValuesAreEmpty = false;
                    break;
                }
            }

            if (allValuesAreEmpty)
            {
                parent.Set(containterProperty,
                           null,
                           true);
            }
        }
    }

    /// <summary>
    /// Writes distinct non-null ids only when the flat collection is non-null, so an explicit null
    /// leaves the existing native array in place.
    /// </summary>
    private void
        SetNativeComplexProperty(GraphObject policy,
                                 GraphObject parent,
                                 string sourcePropertyName,
                                 string targetPropertyName)
    {
        var sourceValue = policy.GetAsGraphCollection(sourcePropertyName);
        if (sourceValue is not null)
        {
            var agreements = sourceValue.Select(c => c.GetId())
                                        .Where(c => c is not null)
                                        .Distinct()
                                        .ToArray();

            parent.Set(targetPropertyName,
                       agreements);
        }
    }


    /// <summary>
    /// Copies a flat value into a named sub-container of the conditions, created on demand; a null
    /// flat value changes nothing, so this path cannot clear a native value.
    /// </summary>
    private void SetConditionContainerProperty(GraphObject policy,
                                               GraphObject parent,
                                               string containterProperty,
                                               string sourcePropertyName,
                                               string targetPropertyName)
    {
        var sourceValue = policy.Get(sourcePropertyName);
        if (sourceValue is not null)
        {
            var ctr = parent.Get<GraphObject>(containterProperty)!;
            if (ctr is null)
            {
                ctr = new GraphObject();
                parent.Set(containterProperty, ctr);
            }

            ctr.Set(targetPropertyName, sourceValue);
        }
    }

    /// <summary>
    /// Copies the flat value as it is when it was set explicitly, null included, so an explicit
    /// null clears the native property; an unset property leaves the native value untouched.
    /// </summary>
    private void SetNativeProperty(GraphObject policy,
                                   GraphObject parent,
                                   string sourcePropertyName,
                                   string targetPropertyName)
    {
        if (policy.IsValueSet(sourcePropertyName))
        {
            var sourceValue = policy.Get(sourcePropertyName);
            parent.Set(targetPropertyName,
                       sourceValue,
                       true);
        }
    }

    /// <summary>
    /// Read direction: writes the native value under the flat name when it is selected or the
    /// selection is default; a null source container writes null.
    /// </summary>
    private void SetPolicyProperty(GraphObject policy,
                                   GraphObject? source,
                                   IQueryAttributes attributes,
                                   string capProperty,
                                   string nativeProperty)
    {
        if (attributes.IsDefaultOrSelectedAnyOf(capProperty))
        {
            var sourceValue = source?.Get(nativeProperty);
            policy.Set(capProperty, sourceValue);
        }
    }

    /// <summary>
    /// Known action URNs get readable labels; any other URN is used as its own label.
    /// </summary>
    private conditionalAccessUserAction AllocateUserAction(string actionUrn)
    {
        var action = new conditionalAccessUserAction
        {
            id = actionUrn,
        };

        if (actionUrn is "urn:user:registersecurityinfo")
        {
            action.action = "Register security information";
        }
        else if(actionUrn is "urn:user:registerdevice")
        {
            action.action = "Register or join devices";
        }
        else
        {
            action.action = actionUrn;
        }

        return action;
    }

    /// <summary>
    /// Custom factors are not looked up; the id doubles as the name and both type and path are
    /// "undefined".
    /// </summary>
    private conditionalAccessEntityLink AllocateCustomGrantControl(string id)
    {
        return new conditionalAccessEntityLink
               {
                   id = id,
                   entry = new softLink
                           {
                               id = id,
                               objectName = id,
                               linkType = "undefined",
                               objectPath = "undefined",
                           },
               };
    }

    /// <summary>
    /// Recognized states get readable labels; any other state keeps only its id with the label
    /// unset.
    /// </summary>
    private conditionalAccessDeviceState AllocateDevicestate(string state)
    {
        var deviceState = new conditionalAccessDeviceState
        {
            id = state,
        };

        if (state is "All")
        {
            deviceState.deviceState = "All device states";
        }
        else if(state is "DomainJoined")
        {
            deviceState.deviceState = "Device Hybrid Azure AD joined";
        }
        else if(state is "Compliant")
        {
            deviceState.deviceState = "Device marked as compliant";
        }

        return deviceState;
    }

    /// <summary>
    /// The link id is the appId, so it matches the values in includeApplications and
    /// excludeApplications, while the object id goes to principalId. A missing object type defaults
    /// to servicePrincipal and a missing object name falls back to GetName.
    /// </summary>
    private conditionalAccessApplication AllocateApp(GraphObject principal)
    {
        var appId = principal.Get<string>("appId",
                                          null);

        return new conditionalAccessApplication
               {
                   id = appId,
                   principalId = principal.GetId(),
                   entry = new softLink
                           {
                               id = appId,
                               linkType = principal.GetObjectType() ?? "microsoft.graph.servicePrincipal",
                               objectName = principal.GetObjectName() ?? principal.GetName(),
                               objectPath = principal.GetObjectPath(),
                           },
               };
    }

    /// <summary>
    /// The name falls back from displayName to defaultDomainName to the tenant id itself.
    /// </summary>
    private conditionalAccessExternalTenant AllocateTenant(GraphObject tenantInfo)
    {
        var id = tenantInfo.Get<string>("tenantId",
                                        null);

        var name = tenantInfo.Get<string>("displayName",
                                          null)
                   ?? tenantInfo.Get<string>("defaultDomainName",
                                             null)
                   ?? id;

        return new conditionalAccessExternalTenant
               {
                   id = id,
                   name = name,
               };
    }

    /// <summary>
    /// Both the link id and its entry id take the entity's own id, which GetEntitiesAsync compares
    /// with the requested ids.
    /// </summary>
    private conditionalAccessEntityLink AllocateEntityLink(GraphObject entity)
        => new()
           {
               id = entity.GetId(),
               entry = new softLink
                       {
                           id = entity.GetId(),
                           linkType = entity.GetObjectType(),
                           objectName = entity.GetObjectName(),
                           objectPath = entity.GetObjectPath()
                       }
           };

    /// <summary>
    /// The "undefined" path marks the link as having no resolved object; the caller supplies the
    /// display name and object type.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedLink(string id,
                                                               string name,
                                                               string objectType)
        => new()
           {
               id = id,
               entry = new softLink
                       {
                           id = id,
                           objectName = name,
                           linkType = objectType,
                           objectPath = "undefined",
                       },
           };

    /// <summary>
    /// Fixed labels for All, None and GuestsOrExternalUsers; other GUIDs become "User {guid}" and
    /// anything else is passed through DisplayNameHelper.Beautify.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedUser(string id)
    {
        var name = String.Empty;
        if (id == "All")
        {
            name = "All Users";
        }
        else if (id == "None")
        {
            name = id;
        }
        else if (id == "GuestsOrExternalUsers")
        {
            name = "All guest and external users";
        }
        else
        {
            if (id is not null && Guid.TryParse(id, out var guid))
            {
                name = $"User {guid}";
            }
            else
            {
                name = DisplayNameHelper.Beautify(id, false);
            }
        }

        return AllocateUnresolvedLink(id!,
                                      name,
                                      "microsoft.graph.user");
    }

    /// <summary>
    /// Fixed labels for All and AllTrusted; GUIDs get a "Location" prefix or a fixed label, and
    /// other text goes through Beautify.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedLocation(string id)
    {
        var name = String.Empty;
        if (id == "All")
        {
            name = "Any location";
        }
        else if (id == "AllTrusted")
        {
            name = "All trusted locations";
        }
        else
        {
            if (id is not null && Guid.TryParse(id, out var val))
            {
                if (val == Guid.Empty)
                {
                    name = "MFA Trusted IPs";
                }
                else
                {
                    name = $"Location {val}";
                }
            }
            else
            {
                name = DisplayNameHelper.Beautify(id, false);
            }
        }

        return AllocateUnresolvedLink(id!,
                                      name,
                                      "microsoft.graph.namedLocation");
    }

    /// <summary>
    /// Every id other than None, GUID or not, is labelled with a "Group " prefix.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedGroup(string id)
    {
        var name = String.Empty;
        if (id == "None")
        {
            name = id;
        }
        else
        {
            name = "Group " + id;
        }

        return AllocateUnresolvedLink(id!,
                                      name,
                                      "microsoft.graph.group");
    }

    /// <summary>
    /// ServicePrincipalsInMyTenant gets a fixed label; None keeps its id as its name, and every
    /// other id gets a "Service principal " prefix.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedPrincipal(string id)
    {
        var name = String.Empty;

        if (id == "None")
        {
            name = id;
        }
        else if (id == "ServicePrincipalsInMyTenant")
        {
            name = "All owned service principals";
        }
        else
        {
            name = "Service principal " + id;
        }

        return AllocateUnresolvedLink(id!,
                                      name,
                                      "microsoft.graph.servicePrincipal");
    }

    /// <summary>
    /// GUID ids get an "Agreement" prefix and others go through Beautify; the link type is
    /// agreement.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedAgreement(string id)
    {
        var name = string.Empty;
        if (id is not null && Guid.TryParse(id, out var val))
        {
            name = $"Agreement {val}";
        }
        else
        {
            name = DisplayNameHelper.Beautify(id, false);
        }

        return AllocateUnresolvedLink(id!,
                                      name,
                                      "microsoft.graph.agreement");
    }

    /// <summary>
    /// GUID ids get a "Role" prefix and others go through Beautify; the link type is
    /// directoryRoleTemplate.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedRole(string id)
    {
        var name = string.Empty;
        if (id is not null && Guid.TryParse(id, out var val))
        {
            name = $"Role {val}";
        }
        else
        {
            name = DisplayNameHelper.Beautify(id, false);
        }

        return AllocateUnresolvedLink(id!,
                                      name,
                                      "microsoft.graph.directoryRoleTemplate");
    }

    /// <summary>
    /// Returns a tenant entry instead of a link, named like the other placeholders: a "Tenant"
    /// prefix for GUIDs, Beautify for anything else.
    /// </summary>
    private conditionalAccessExternalTenant AllocateUnresolvedTenant(string id)
    {
        var name = string.Empty;
        if (id is not null && Guid.TryParse(id, out var val))
        {
            name = $"Tenant {val}";
        }
        else
        {
            name = DisplayNameHelper.Beautify(id, false);
        }

        return new conditionalAccessExternalTenant
               {
                   id = id,
                   name = name
               };
    }

    /// <summary>
    /// Context ids are shown as they are, with no prefix or label mapping.
    /// </summary>
    private conditionalAccessEntityLink AllocateUnresolvedContext(string id)
    {
        var name = id!;
        return AllocateUnresolvedLink(id!,
                                      name,
                                      "microsoft.graph.authenticationContextClassReference");
    }

    /// <summary>
    /// All and None get fixed names, GUIDs become "Application {guid}", and any other text goes
    /// through Beautify; the link type is always servicePrincipal and the path is "undefined".
    /// </summary>
    private conditionalAccessApplication AllocateUnresolvedApp(string id)
    {
        var name = String.Empty;

        if (id == "All")
        {
            name = "All Cloud Apps";
        }
        else if (id == "None")
        {
            name = id;
        }
        else
        {
            if (id is not null && Guid.TryParse(id, out var guid))
            {
                name = $"Application {guid}";
            }
            else
            {
                name = DisplayNameHelper.Beautify(id, false);
            }
        }

        return new conditionalAccessApplication
               {
                   id = id,
                   entry = new softLink
                           {
                               id = id,
                               objectName = name,
                               linkType = "microsoft.graph.servicePrincipal",
                               objectPath = "undefined",
                           }
               };
    }

    /// <summary>
    /// Reading any flattened property needs the native "conditions", "grantControls" and
    /// "sessionControls" objects, so they are added to an explicit selection. An empty selection
    /// already returns defaults.
    /// </summary>
    private void HandleSelection(ReadRequest request)
    {
        // The containers are added only when the selection is explicit and names at least one
        // handled property; a selection of only native fields is left as it is.
        if (request.Attributes.Selected.Any() &&
            request.Attributes.IsDefaultOrSelectedAnyOf(handledProps))
        {
            request.Attributes.AddSelected("conditions");
            request.Attributes.AddSelected("grantControls");
            request.Attributes.AddSelected("sessionControls");
        }
    }

    /// <summary>
    /// Returns the same policy object it changed; the three containers are cleaned in place and a
    /// missing one is skipped.
    /// </summary>
    private static GraphObject PrepareUpdate(GraphObject policy)
    {
        //Prevent from service side validation errors
        SanitizeValue(policy.Get<GraphObject>("conditions"));
        SanitizeValue(policy.Get<GraphObject>("grantControls"));
        SanitizeValue(policy.Get<GraphObject>("sessionControls"));

        return policy;
    }

    private static GraphObject? SanitizeValue(GraphObject? complexValue)
    {
        if (complexValue is null)
        {
            return complexValue;
        }

        var propertyNames = complexValue.Properties.Keys.Where(c => c.EndsWith("@odata.context"))
                                        .ToArray();

        foreach (var propName in propertyNames)
        {
            complexValue.Remove(propName);
        }

        return complexValue;
    }

    /// <summary>
    /// Gate for every hook: only requests whose entity type is the conditional access policy type
    /// are converted.
    /// </summary>
    private bool IsCapRequest(Request request)
    {
        return request.EntityType == policyType;
    }

    /// <summary>
    /// Native grant controls property that carries the id of the required auth strength policy.
    /// </summary>
    private static class CAPNativeGrantControls
    {
        public const string Id = "authenticationStrength@odata.bind";
    }
}
