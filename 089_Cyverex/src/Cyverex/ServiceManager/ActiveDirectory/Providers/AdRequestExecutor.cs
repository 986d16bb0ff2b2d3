/*
 * Performs Active Directory reads, searches and writes over LDAP and converts between directory
 * entries and GraphObject property bags. Each read builds a SearchRequest and adds the controls it
 * needs (sort, paging, DirSync, ASQ, plus the default controls that reflect the instance's
 * showDeleted and showRecycled flags). It then picks the domain or global catalog connection and
 * hands the request to an ActiveDirectoryEnumerator with ConvertToGraphAsync as the per-entry
 * converter. Writes run the reverse path: ConvertToAdAsync turns a GraphObject into attribute
 * modifications, resolving link values from GUIDs to DNs, and the request goes to the domain
 * connection. All methods share the read-only schema, converter, lookup and ranged-value reader
 * set up in the constructor.
 */
using System.Collections;
using System.DirectoryServices.Protocols;
using SmCommon = Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Cyverex.ServiceManager.ActiveDirectory.Schema;
using Cyverex.ServiceManager.Statistics.Contracts.Services;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using System.DirectoryServices.ActiveDirectory;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.ActiveDirectory.LdapFilter;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using MoreLinq;
using Cyverex.ServiceManager.ActiveDirectory.Ldap;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.SearchResults;
using Cyverex.ServiceManager.ActiveDirectory.Utils;
using SearchRequest = System.DirectoryServices.Protocols.SearchRequest;
using SearchResponse = System.DirectoryServices.Protocols.SearchResponse;
using ModifyRequest = System.DirectoryServices.Protocols.ModifyRequest;
using DeleteRequest = System.DirectoryServices.Protocols.DeleteRequest;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers;

/// <summary>
/// Every field is assigned once in the constructor and never changed, so one instance applies the
/// same deleted/recycled visibility and schema to every call.
/// </summary>
internal sealed class AdRequestExecutor
{
    /// <summary>
    /// Added to any explicit attribute list that has at least one entry, so each returned entry
    /// still carries its DN, GUID and class for identification and expansion.
    /// </summary>
    private static readonly string[] DefaultAttributes =
    {
        "distinguishedName",
        "objectGuid",
        "objectClass"
    };
    /// <summary>
    /// Used when QueryOptions.Top is 0, meaning no page size was asked for.
    /// </summary>
    private const int DefaultPageSize = 100;
    private readonly ILog logger;
    private readonly AdSchema adSchema;
    private readonly IPropertyConverter propertyConverter;
    private readonly IPerfCounterService perfCounterService;
    private readonly ILookupService lookup;
    private readonly IRangedValues rangedValues;
    /// <summary>
    /// Besides adding ShowDeletedControl to requests, this switches the base of FindOnePage to the
    /// deleted objects container and is passed into ranged reads and conversion.
    /// </summary>
    private readonly bool showDeleted;
    private readonly bool showRecycled;

    internal AdRequestExecutor(
        ILog logger,
        IPerfCounterService perfCounterService,
        IPropertyConverter propertyConverter,
        ILookupService lookup,
        AdSchema adSchema,
        bool showDeleted = false,
        bool showRecycled = false)
    {
        this.logger = logger;
        this.propertyConverter = propertyConverter;
        this.lookup = lookup;
        this.adSchema = adSchema;
        this.showDeleted = showDeleted;
        this.showRecycled = showRecycled;
        this.perfCounterService = perfCounterService;

        // Built from the same converter and schema as the rest of the class, so values read in
        // ranges convert the same way as values read directly.
        rangedValues = new RangedValues(propertyConverter, adSchema);
    }

    /// <summary>
    /// Delta reads cannot bind by GUID with DirSync, so they search the whole domain subtree with
    /// an objectGuid filter; non-delta reads bind straight to the GUID path with base scope. Both
    /// go through GetFirstObjectAsync, which may retry on the global catalog.
    /// </summary>
    internal async Task<GraphObject> GetByGuidAsync(ReadRequest request, AdDomain domain, Guid objectGuid)
    {
        SearchRequest searchRequest;
        if (request.QueryOptions.IsDelta)
        {
            searchRequest = new SearchRequest(
                domain.DistinguishedName,
                LdapFilterUtils.GetObjectGuidFilter(objectGuid),
                SearchScope.Subtree,
                GetRequestedAttributes(request));
            // No cookie and no incremental flag, so the control carries no saved synchronization
            // state for this single-object read.
            searchRequest.Controls.Add(BuildDirSyncControl(null, false));
        }
        else
        {
            // Base scope on the GUID bind path returns at most the object itself, and the filter
            // matches any object class.
            searchRequest = new SearchRequest(
                objectGuid.ToBindPath(),
                "(objectClass=*)",
                SearchScope.Base,
                GetRequestedAttributes(request));
        }

        // Add default controls
        AddDefaultControls(searchRequest);
        // Requests only the owner, group and DACL parts of the security descriptor.
        AddSDControl(searchRequest);

        return await GetFirstObjectAsync(
            domain,
            request.IsGCRequested(),
            request.IsGCAllowed(),
            request.Attributes?.Expanded,
            request.QueryOptions,
            searchRequest);
    }

    /// <summary>
    /// Only builds the request and picks the connection; the built request, page size, query
    /// options and a conversion callback are handed to ActiveDirectoryEnumerator, which receives
    /// each entry through ConvertToGraphAsync with the request's expanded attributes.
    /// </summary>
    internal IGraphEnumerator FindOnePage(Cyverex.ServiceManager.Provider.Contracts.Requests.SearchRequest request, AdDomain domain)
    {
        string filter = BuildFilter(request.QueryOptions?.Filter);
        string[] attributes = GetRequestedAttributes(request);

        // Either visibility flag moves the default base to the deleted objects container of the
        // domain.
        string dn = (showDeleted || showRecycled)
            ? domain.DeletedObjectsDn
            : domain.DistinguishedName;
        // A caller-supplied base overrides the default; an empty string means the domain root
        // rather than the deleted container. For example "" gives domain.DistinguishedName, while
        // null keeps the base chosen above.
        string requestedBase = request.GetSearchBase();
        if (requestedBase != null)
        {
            dn = requestedBase.Any() ? requestedBase : domain.DistinguishedName;
        }

        IConnection connection;

        // The global catalog is used only when the domain has one and the request asks for it;
        // otherwise the domain connection is used even if GC was requested.
        if (domain.GcConnection != null && request.IsGCRequested())
        {
            connection = domain.GcConnection;
            if (request.IsForestWide())
            {
                // An empty base DN on the global catalog searches from the root, so the query
                // spans every partition the catalog holds instead of one domain.
                dn = string.Empty;
            }
        }
        else
        {
            connection = domain.Connection;
        }

        SearchRequest ldapRequest = new(
            dn,
            filter,
            SearchScope.Subtree,
            attributes);

        // Sorting is requested only when the first order clause has a non-blank value.
        if (!string.IsNullOrWhiteSpace(request.QueryOptions.Order?.Value))
            ldapRequest.Controls.Add(BuildSortControl(request.QueryOptions.Order));

        // The skip token from a previous page becomes the paging cookie, so the server resumes
        // after the last returned entry.
        if (!string.IsNullOrWhiteSpace(request.QueryOptions.SkipToken))
            ldapRequest.Controls.Add(BuildPagingControl(request.QueryOptions.SkipToken));

        if (request.QueryOptions.IsDelta)
        {
            // The caller's delta token resumes DirSync from its saved state; the incremental
            // option asks for changed values of multi-valued attributes rather than full value
            // sets.
            ldapRequest.Controls.Add(BuildDirSyncControl(request.QueryOptions.DeltaToken, request.IsInremental()));
        }

        // Add default controls
        AddDefaultControls(ldapRequest);

        // For example Top = 25 gives pages of 25 entries and Top = 0 gives pages of 100.
        int pageSize = request.QueryOptions.Top != 0
            ? request.QueryOptions.Top
            : DefaultPageSize;

        return new ActiveDirectoryEnumerator(
            logger,
            connection,
            ldapRequest,
            pageSize,
            request.QueryOptions,
            (adObject) => ConvertToGraphAsync(domain, adObject, request.Attributes?.Expanded, showDeleted, showRecycled));
    }

    /// <summary>
    /// Chooses how to read a multi-valued link by the attribute's schema syntax. DN syntax, or a
    /// property not found in the schema (null syntax), uses an ASQ search that returns the linked
    /// objects themselves. ORName reads the attribute from the source object and returns its
    /// values. Any other syntax is logged and yields an empty result.
    /// </summary>
    internal async Task<IGraphEnumerator> GetLinksAsync(ReadRequest request, AdDomain domain, Guid objectGuid, string navigationProperty)
    {
        AdSchemaAttribute attribute = adSchema.GetAttribute(navigationProperty);

        switch (attribute?.Syntax)
        {
            case ActiveDirectorySyntax.DN:
            case null:
                return FindOneAsqPage(request, domain, objectGuid, navigationProperty);

            case ActiveDirectorySyntax.ORName:
            {
                IEnumerable<GraphObject> entities = await FindObjectReferencesAsync(request, domain, objectGuid, navigationProperty);
                // A null result, when the source object or attribute could not be read, still
                // gives an enumerator, just an empty one.
                return entities != null ? new CollectionSearchResultsEnumerator(entities) : new CollectionSearchResultsEnumerator(Enumerable.Empty<GraphObject>());
            }
            default:
                logger.Warn($"Unsupported MV link syntax: {attribute?.Syntax} Property:{navigationProperty}");
                return new CollectionSearchResultsEnumerator(Enumerable.Empty<GraphObject>());
        }
    }

    /// <summary>
    /// Single-valued links never use ASQ: all accepted syntaxes read the attribute from the source
    /// object and take its first value, and any other syntax returns null without throwing.
    /// </summary>
    internal Task<GraphObject> GetSingleLinkAsync(ReadRequest request, AdDomain domain, Guid objectGuid, string navigationProperty)
    {
        AdSchemaAttribute attribute = adSchema.GetAttribute(navigationProperty);

        switch (attribute?.Syntax)
        {
            case ActiveDirectorySyntax.ORName:
            case ActiveDirectorySyntax.DN:
            case null:
                return FindObjectReferenceAsync(request, domain, objectGuid, navigationProperty);

            default:
                logger.Warn($"Unsupported link syntax: {attribute?.Syntax} Property:{navigationProperty}");
                return Task.FromResult<GraphObject>(null);
        }
    }

    /// <summary>
    /// Binds by GUID; ShowDeletedControl is added only when the instance shows deleted objects, so
    /// an already deleted object can be addressed only then. ShowRecycledControl is not added here.
    /// </summary>
    internal async Task DeleteAsync(Guid objectGuid, AdDomain domain)
    {
        DeleteRequest request = new(objectGuid.ToBindPath());
        request.Controls.Add(new ExtendedDNControl(ExtendedDNFlag.HexString));
        if (showDeleted)
        {
            request.Controls.Add(new ShowDeletedControl());
        }

        await domain.Connection.ExecuteAsync<DeleteResponse>(request);
    }

    /// <summary>
    /// ShowDeletedControl is always added because the target is a deleted object that a normal bind
    /// would not find. PermissiveModifyControl keeps the directory from failing on adds of existing
    /// values or deletes of absent ones.
    /// </summary>
    internal async Task UndeleteAsync(Guid objectGuid, AdDomain domain, GraphObject properties)
    {
        ModifyRequest request = new(
            objectGuid.ToBindPath(),
            Array.Empty<DirectoryAttributeModification>());

        request.Controls.Add(new PermissiveModifyControl());
        request.Controls.Add(new ShowDeletedControl());

        // A null properties argument still produces a request, built from a new GraphObject that
        // carries only the isDeleted entry.
        GraphObject extraProperties = properties?.Clone() ?? new GraphObject();
        // isDeleted is set on the clone, so ConvertToAdAsync emits a change for it together with
        // the other supplied properties such as a new distinguishedName.
        extraProperties.Set("isDeleted", null, true);

        DirectoryAttributeModificationCollection modifications =
            await ConvertToAdAsync(extraProperties, domain);

        if (modifications != null)
            request.Modifications.AddRange(modifications);

        await domain.Connection.ExecuteAsync(request);
    }

    /// <summary>
    /// Plain lookups through GetByDnAsync: they always use the domain connection, never the global
    /// catalog, and throw when the object is missing.
    /// </summary>
    internal Task<GraphObject> GetByGuidAsync(AdDomain domain, Guid objectGuid)
        => GetByDnAsync(domain, objectGuid.ToBindPath());

    internal Task<GraphObject> GetBySidAsync(AdDomain domain, string objectSid)
        => GetByDnAsync(domain, objectSid.ToSidBindPath());

    /// <summary>
    /// No attribute list is passed, so the directory returns its default attribute set. Unlike the
    /// enumerator-based reads, an empty response is an error here: it is logged with the result
    /// code and raised as ObjectNoFoundException.
    /// </summary>
    internal async Task<GraphObject> GetByDnAsync(AdDomain domain, string dn)
    {
        // Add default controls
        SearchRequest searchRequest = new(
            dn,
            "(objectClass=*)",
            SearchScope.Base);

        AddDefaultControls(searchRequest);
        AddSDControl(searchRequest);

        SearchResponse searchResponse = await domain.Connection
            .ExecuteAsync<SearchResponse>(searchRequest);

        if (searchResponse.Entries.Count == 0)
        {
            logger.Warn($"AD object {dn} was not found: {searchResponse.ResultCode} {searchResponse.ErrorMessage}");
            throw new ObjectNoFoundException(dn);
        }

        // Only the first entry is used, and no link attributes are expanded because the expanded
        // list is null.
        return await ConvertToGraphAsync(domain, searchResponse.Entries[0], null, showDeleted, showRecycled);
    }

    /// <summary>
    /// The target DN comes from the item's distinguishedName property. Every other property goes
    /// through ConvertToAdAsync, and each modification is added as an attribute of the AddRequest,
    /// since DirectoryAttributeModification derives from DirectoryAttribute.
    /// </summary>
    internal async Task<GraphObject> CreateAsync(AdDomain domain, CreateRequest createRequest)
    {
        GraphObject newGraphObject = createRequest.Item;

        string dn = newGraphObject.Get<string>("distinguishedName", null);
        AddRequest addRequest = new(dn);

        DirectoryAttributeModificationCollection dirAttrModCol
            = await ConvertToAdAsync(newGraphObject, domain);
        if (dirAttrModCol != null)
        {
            foreach (DirectoryAttributeModification attr in dirAttrModCol)
            {
                addRequest.Attributes.Add(attr);
            }
        }

        await domain.Connection.ExecuteAsync(addRequest);

        // Report modified properties
        if (dirAttrModCol != null)
        {
            // Properties are reported as succeeded only after ExecuteAsync returns, and their
            // names are converted back to graph form with EscapeLdapName.
            createRequest.GetResponse().ReportSuccededProps(
                dirAttrModCol
                    .OfType<DirectoryAttributeModification>()
                    .Select((a) => a.Name.EscapeLdapName())
                    .ToArray());
        }

        // The object is read back by DN so the returned object includes values the directory
        // assigns on creation, such as objectGuid.
        return await GetByDnAsync(domain, dn);
    }

    /// <summary>
    /// Renames and moves are done first through MoveAsync, then the remaining properties go in one
    /// ModifyRequest. When only name is given, the current DN is looked up by GUID so the object
    /// keeps its parent. For example, if the looked-up DN's first component has Name CN, a new name
    /// Bob yields the RDN "CN=Bob".
    /// </summary>
    internal async Task ModifyAsync(Guid objectGuid, AdDomain domain, UpdateEntityRequest updateRequest)
    {
        GraphObject graphObject = updateRequest.Item;

        UpdateResponse reqResponse = updateRequest.GetResponse();

        string newDn = graphObject.Get<string>("distinguishedName", null);
        string newName = graphObject.Get<string>("name", null);

        if (newDn != null || newName != null)
        {
            if (newDn is null)
            {
                var result = await lookup.LookupGuidAsync(objectGuid, domain);
                newDn = result?.DistinguishedName;
            }

            await MoveAsync(objectGuid, domain, newDn, newName);

            // distinguishedName and name are removed so the ModifyRequest below does not try to
            // write them as ordinary attributes.
            if (graphObject.Remove("distinguishedName"))
            {
                reqResponse.ReportSuccededProps(new[] { "distinguishedName" });
            }

            if (graphObject.Remove("name"))
            {
                reqResponse.ReportSuccededProps(new[] { "name" });
            }
        }

        // nothing to do
        if (graphObject.IsEmpty())
        {
            // Returns when only a move or rename was requested, or when the item had no
            // properties.
            return;
        }

        ModifyRequest request = new(objectGuid.ToBindPath());

        DirectoryAttributeModificationCollection adObject = await ConvertToAdAsync(graphObject, domain);
        if (adObject != null)
        {
            request.Modifications.AddRange(adObject);
        }

        // Lets the modify succeed when a value being added already exists or a value being deleted
        // is absent.
        request.Controls.Add(new PermissiveModifyControl());

        // The mask is sent only when the request specifies one, limiting which parts of the
        // security descriptor the modify writes.
        SecurityMasks? securityMasks = updateRequest.GetSecurityMasks();
        if (securityMasks != null)
        {
            request.Controls.Add(new SecurityDescriptorFlagControl(securityMasks.Value));
        }

        (await domain.Connection.ExecuteAsync<ModifyResponse>(request)).CheckError();

        // Report modified properties
        if (adObject != null)
        {
            // Reached only after CheckError on the response, so a failed modify reports no
            // properties as succeeded.
            reqResponse.ReportSuccededProps(
                adObject
                    .OfType<DirectoryAttributeModification>()
                    .Select((a) => a.Name.EscapeLdapName())
                    .ToArray());
        }
    }

    /// <summary>
    /// Binds the object by GUID path. The new RDN is either newName prefixed with the attribute
    /// type of the target DN's first component, or the RDN taken from newDN. The new parent is
    /// derived from newDN by AdUtils.GetPartialDN.
    /// </summary>
    internal Task MoveAsync(Guid objectGuid, AdDomain domain, string newDN, string newName = null)
    {
        ModifyDNRequest modify = new()
        {
            DistinguishedName = objectGuid.ToBindPath()
        };

        AdUtils.DNComponent[] comp = AdUtils.GetDNComponents(newDN);

        if (newName != null)
        {
            modify.NewName = $"{comp.First().Name}={newName}";
        }
        else
        {
            modify.NewName = AdUtils.GetRdnFromDN(newDN);
        }

        modify.NewParentDistinguishedName = AdUtils.GetPartialDN(newDN, 1);

        return domain.Connection.ExecuteAsync(modify);
    }

    /// <summary>
    /// Writes one link value. With replace, every current value of the attribute is replaced by
    /// linkDn; otherwise linkDn is added to the existing values. The property name is converted
    /// back to its LDAP form first.
    /// </summary>
    internal Task ModifyLinkAsync(
        string dn,
        AdDomain domain,
        string property,
        string linkDn,
        bool replace)
    {
        ModifyRequest modifyRequest =
            new(dn, Array.Empty<DirectoryAttributeModification>());

        DirectoryAttributeModification dirMod =
            new()
            {
                Name = property.UnEscapeLdapName(),
                Operation = replace
                    ? DirectoryAttributeOperation.Replace
                    : DirectoryAttributeOperation.Add
            };
        dirMod.Add(linkDn);

        modifyRequest.Modifications.Add(dirMod);

        return domain.Connection.ExecuteAsync(modifyRequest);
    }

    /// <summary>
    /// Removes only the value linkDn from the attribute and leaves its other values in place.
    /// </summary>
    internal Task DeleteLinkAsync(
        string dn,
        AdDomain domain,
        string property,
        string linkDn)
    {
        ModifyRequest modifyRequest =
            new(dn, Array.Empty<DirectoryAttributeModification>());

        DirectoryAttributeModification dirMod =
            new()
            {
                Name = property.UnEscapeLdapName(),
                Operation = DirectoryAttributeOperation.Delete
            };
        dirMod.Add(linkDn);

        modifyRequest.Modifications.Add(dirMod);

        return domain.Connection.ExecuteAsync(modifyRequest);
    }

    /// <summary>
    /// Searches the source object with base scope and an ASQ control on the navigation attribute,
    /// so the server returns the objects that attribute references, filtered and sorted by the
    /// query. Unlike FindOnePage, the global catalog is chosen when it is allowed, not only when it
    /// is requested.
    /// </summary>
    private IGraphEnumerator FindOneAsqPage(ReadRequest request, AdDomain domain, Guid objectGuid, string navigationProperty)
    {
        string filter = BuildFilter(request.QueryOptions?.Filter);
        string[] attributes = GetRequestedAttributes(request);

        SearchRequest ldapRequest = new(
            objectGuid.ToBindPath(),
            filter,
            SearchScope.Base, attributes);

        if (!string.IsNullOrWhiteSpace(request.QueryOptions.Order?.Value))
            ldapRequest.Controls.Add(BuildSortControl(request.QueryOptions.Order));

        if (!string.IsNullOrWhiteSpace(request.QueryOptions.SkipToken))
            ldapRequest.Controls.Add(BuildPagingControl(request.QueryOptions.SkipToken));

        ldapRequest.Controls.Add(BuildAsqControl(navigationProperty));

        // Add default controls
        AddDefaultControls(ldapRequest);
        AddSDControl(ldapRequest);

        int pageSize = request.QueryOptions.Top != 0
            ? request.QueryOptions.Top
            : DefaultPageSize;

        IConnection connection = request.IsGCAllowed() && domain.GcConnection != null
            ? domain.GcConnection
            : domain.Connection;

        return new ActiveDirectoryEnumerator(
            logger,
            connection,
            ldapRequest,
            pageSize,
            request.QueryOptions,
            (adObject) => ConvertToGraphAsync(domain, adObject, request.Attributes?.Expanded, showDeleted, showRecycled));
    }

    /// <summary>
    /// Returns the first ASQ result, or null when the scoped query fails with ScopedQueryException,
    /// which is logged rather than raised.
    /// </summary>
    private async Task<GraphObject> FindAsqObjectAsync(ReadRequest request, AdDomain domain, Guid objectGuid, string navigationProperty)
    {
        try
        {
            return await FindOneAsqPage(request, domain, objectGuid, navigationProperty).GetFirstAsync();
        }
        catch (ScopedQueryException ex)
        {
            logger.Warn($"Failed to get ASQ single item {objectGuid}\\{navigationProperty} : {ex.Message}");
        }
        return null;
    }

    private async Task<GraphObject> FindObjectReferenceAsync(ReadRequest request, AdDomain domain, Guid objectGuid, string navigationProperty)
    {
        IEnumerable<GraphObject> search = await FindObjectReferencesAsync(request, domain, objectGuid, navigationProperty);
        return search?.FirstOrDefault();
    }

    /// <summary>
    /// Reads only the navigation attribute of the source object. The same one-element array is also
    /// passed as the expanded list, so ConvertToGraphAsync looks up each referenced object with all
    /// its attributes before the values are returned as a collection. Returns null when the object
    /// is not found.
    /// </summary>
    private async Task<IEnumerable<GraphObject>> FindObjectReferencesAsync(ReadRequest request, AdDomain domain, Guid objectGuid, string navigationProperty)
    {
        string[] requestedAttributes = new[] { navigationProperty };

        SearchRequest ldapRequest = new(
            objectGuid.ToBindPath(),
            "(objectClass=*)",
            SearchScope.Base, requestedAttributes);

        // Add default controls
        AddDefaultControls(ldapRequest);

        GraphObject entity = await GetFirstObjectAsync(
            domain,
            request.IsGCRequested(),
            request.IsGCAllowed(),
            requestedAttributes,
            request.QueryOptions,
            ldapRequest);

        return entity?.GetAsGraphCollection(navigationProperty);
    }

    /// <summary>
    /// Tries the first connection, then the global catalog once when GC is allowed, exists and was
    /// not the first connection. Example: requested = false, allowed = true, GC present; if the
    /// domain read throws or returns null, the same request is sent to the GC. With requested =
    /// true the GC is tried first and there is no second attempt.
    /// </summary>
    private async Task<GraphObject> GetFirstObjectAsync(
        AdDomain domain,
        bool isGcRequested,
        bool isGCAllowed,
        IEnumerable<string> expanded,
        IQueryOptions queryOptions,
        SearchRequest ldapRequest)
    {
        IConnection connection = isGcRequested && domain.GcConnection != null
            ? domain.GcConnection
            : domain.Connection;

        try
        {
            var result = await GetFirstObjectAsync(domain, expanded, connection, ldapRequest, queryOptions);

            if (result != null)
                return result;
        }
        catch
        {
            // Rethrows only when no GC retry is possible; otherwise the exception is dropped and
            // the retry below runs.
            if (domain.GcConnection == null || !isGCAllowed || connection == domain.GcConnection)
                throw;
        }

        if (isGCAllowed && domain.GcConnection != null && connection != domain.GcConnection)
        {
            return await GetFirstObjectAsync(domain, expanded, domain.GcConnection, ldapRequest, queryOptions);
        }

        return null;
    }

    /// <summary>
    /// Uses a page size of 1 because only the first converted entry is needed.
    /// </summary>
    private async Task<GraphObject> GetFirstObjectAsync(AdDomain domain, IEnumerable<string> expanded, IConnection connection, SearchRequest request, IQueryOptions queryOptions)
    {
        ActiveDirectoryEnumerator enumerator = new(
            logger,
            connection,
            request,
            1,
            queryOptions,
            (adObject) => ConvertToGraphAsync(domain, adObject, expanded, showDeleted, showRecycled));

        return await enumerator.GetFirstAsync();
    }

    /// <summary>
    /// Maps selected and expanded graph properties to LDAP attribute names. Schema attributes are
    /// added under their unescaped LDAP name, other names through the converter's mapping, and
    /// unknown names are dropped. The set ignores case, so duplicate names collapse. Example:
    /// Selected = [displayName, bogus] with only displayName known gives displayName plus the three
    /// default attributes. If nothing matches, the array is empty and no defaults are added.
    /// </summary>
    private string[] GetRequestedAttributes(ReadRequest request)
    {
        IQueryAttributes attributes = request.Attributes;

        const string nonSchemaWildcard = "*";

        bool allAttributes = attributes == null
            || attributes.IsAllSelected
            || (attributes.IsNothingSelected && attributes.IsNothingExpanded);

        // Delta reads want every attribute, and the ;dirSyncAlwaysReturn option makes DirSync
        // include objectClass and userPrincipalName on every change even when they did not change.
        if (request.QueryOptions.IsDelta && allAttributes)
        {
            return new[] { nonSchemaWildcard, "objectClass;dirSyncAlwaysReturn", "userPrincipalName;dirSyncAlwaysReturn" };
        }

        if (allAttributes)
        {
            // A null return makes the directory send its default attribute set. External callers
            // who selected everything explicitly fall through instead and get only the mapped
            // attributes; attributes being null also returns null here.
            if (!request.IsExternal || attributes == null || !attributes.IsAllSelected)
            {
                return null;
            }
        }

        HashSet<string> attrs = new(StringComparer.OrdinalIgnoreCase);

        void AddProperty(string requestedAttr)
        {
            if (adSchema.AttributeExists(requestedAttr))
            {
                attrs.Add(requestedAttr.UnEscapeLdapName());

            }
            else if (propertyConverter.GetMappedProperty(requestedAttr) is string mappedProperty)
            {
                attrs.Add(mappedProperty);
            }
        }

        // attributes is non-null here, because a null value counts as all attributes and returns
        // above.
        foreach (string expanded in attributes.Expanded)
        {
            AddProperty(expanded);
        }

        foreach (string selected in attributes.Selected)
        {
            AddProperty(selected);
        }

        if (attrs.Any())
        {
            // Add default fields as a fallback
            attrs.UnionWith(DefaultAttributes);
        }

        return attrs.ToArray();
    }

    /// <summary>
    /// Walks the ThenBy chain into one key per clause, using the first space-separated word of each
    /// value as the attribute. For example "name desc" sorts on name, and the descending flag comes
    /// from Direction, not from the text.
    /// </summary>
    private static SortRequestControl BuildSortControl(IQueryOrder queryOrder)
    {
        IQueryOrder orderBlock = queryOrder;
        var sortKeys = new List<SortKey>();

        while (orderBlock is not null)
        {
            sortKeys.Add(new SortKey(orderBlock.Value.Split(" ").FirstOrDefault(), null, orderBlock.Direction == Microsoft.OData.UriParser.OrderByDirection.Descending));
            orderBlock = orderBlock.ThenBy;
        }

        return new SortRequestControl(sortKeys.ToArray());
    }

    private static PageResultRequestControl BuildPagingControl(string skipToken)
        => new(skipToken.TokenToCookie());

    /// <summary>
    /// A null delta token sends a null cookie, so synchronization starts without saved state;
    /// without incremental, no DirSync options are set.
    /// </summary>
    private static DirectoryControl BuildDirSyncControl(string deltaToken, bool incremental)
        // Inbuilt dirsync is buggy and doesn't reutn hidden attributes: https://github.com/dotnet/runtime/issues/39086
        => new DirSyncExRequestControl(
            deltaToken == null ? null : deltaToken.TokenToCookie(),
            incremental ? DirectorySynchronizationOptions.IncrementalValues : (DirectorySynchronizationOptions)0);

    /// <summary>
    /// Applied to nearly every request so deleted or recycled objects are visible whenever the
    /// instance allows them. The extended DN control makes returned DNs carry GUID and SID
    /// prefixes, which is why converted DNs go through ParseExtendedDN.
    /// </summary>
    private void AddDefaultControls(DirectoryRequest request)
    {
        if (showDeleted)
        {
            request.Controls.Add(new ShowDeletedControl());
        }

        if (showRecycled)
        {
            request.Controls.Add(new ShowRecycledControl());
        }

        request.Controls.Add(new ExtendedDNControl(ExtendedDNFlag.StandardString));
    }

    private void AddSDControl(DirectoryRequest request)
    {
        request.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Owner | SecurityMasks.Group | SecurityMasks.Dacl));
    }

    private static AsqRequestControl BuildAsqControl(string attribute)
        => new(attribute.UnEscapeLdapName());

    /// <summary>
    /// No filter matches every object; otherwise the OData expression is translated into an LDAP
    /// filter string by the visitor.
    /// </summary>
    private string BuildFilter(IQueryFilter queryFilter)
    {
        if (queryFilter is null)
        {
            return "(objectClass=*)";
        }

        ODataNodeToLdapVisitor visitor = new(logger);
        return visitor.TranslateNode(queryFilter.Expression);
    }

    /// <summary>
    /// Ranged attributes are read first so their complete values are in place, because
    /// SetGraphProperty skips any property that is already set. Linked properties are then
    /// expanded: those in the expanded list, compared without regard to case, get all attributes,
    /// and other ORName properties get only GUID and DN. The DN is filled from the entry's extended
    /// DN when no attribute supplied it.
    /// </summary>
    private async Task<GraphObject> ConvertToGraphAsync(
        AdDomain domain,
        SearchResultEntry adObject,
        IEnumerable<string> expanded,
        bool showDeleted,
        bool showRecycled)
    {
        if (adObject is null)
            return null;

        GraphObject result = new();

        // Multi-valued properties with range should be read manually
        foreach (string attrName in adObject.Attributes.AttributeNames)
        {
            if (rangedValues.IsRanged(attrName))
            {
                await rangedValues.ReadValuesAsync(domain, result, adObject, attrName, showDeleted, showRecycled);
            }
        }

        foreach (string attrName in adObject.Attributes.AttributeNames)
        {
            SetGraphProperty(result, adObject, attrName);
        }

        // Expand requested link attributes
        foreach (KeyValuePair<string, object> kvp in result)
        {
            // Property keys may carry a delta suffix, which must be removed before the schema
            // lookup or the attribute would not be found.
            string propertyName = SmCommon.Constants.PropName.RemoveDeltaPostfix(kvp.Key);
            AdSchemaAttribute attribute = adSchema.GetAttribute(propertyName);
            if (attribute == null) continue;

            if (expanded?.Contains(attribute.LdapDisplayName, StringComparer.OrdinalIgnoreCase) == true)
            {
                IEnumerable<GraphObject> entities = result.GetAsGraphCollection(kvp.Key);
                await ExpandAttributesAsync(domain, entities, "*");
                continue;
            }

            if (attribute.Syntax == ActiveDirectorySyntax.ORName)
            {
                IEnumerable<GraphObject> entities = result.GetAsGraphCollection(kvp.Key);
                await ExpandAttributesAsync(domain, entities, "objectGuid", "distinguishedName");
            }
        }

        if (!result.IsValueSet("distinguishedName"))
        {
            result.Set(
                "distinguishedName",
                adObject.DistinguishedName.ParseExtendedDN());
        }

        return result;
    }

    /// <summary>
    /// Looks up all referenced DNs in one batch and merges each result into the entity whose DN
    /// string matches exactly. When two entities share a DN, only the first is updated. A
    /// referenced object that cannot be found gets an all-zero GUID id if it had no id, and is
    /// logged.
    /// </summary>
    private async Task ExpandAttributesAsync(
        AdDomain domain,
        IEnumerable<GraphObject> entities,
        params string[] props)
    {
        if (entities == null || !entities.Any())
            return;

        IEnumerable<string> dnList = entities
            .Select((a) => a.Get<string>("distinguishedName", null))
            .Where((a) => a is not null);

        foreach (var item in await lookup.LookupDnsAsync(dnList, domain, props))
        {
            GraphObject graphObject = entities.FirstOrDefault((a) => a.Get<string>("distinguishedName", null) == item.Key);
            if (graphObject is null)
            {
                continue;
            }

            if (item.Value is null)
            {
                if (graphObject.GetId() == null)
                {
                    graphObject.SetId(Guid.Empty.ToString());
                }

                logger.Warn($"AD: Unable to expand entity {item.Key}");
                continue;
            }

            GraphObject convertedEntity = ConvertExpandedToGraph(item.Value);

            if (convertedEntity != null)
            {
                graphObject.Merge(convertedEntity);
            }
        }
    }

    /// <summary>
    /// Ranged attributes are skipped entirely, so expanded objects carry no values read in ranges.
    /// </summary>
    private GraphObject ConvertExpandedToGraph(SearchResultEntry adObject)
    {
        if (adObject is null)
            return null;

        GraphObject result = new();
        foreach (string attrName in adObject.Attributes.AttributeNames)
        {
            if (!rangedValues.IsRanged(attrName))
            {
                SetGraphProperty(result, adObject, attrName);
            }
        }

        if (!result.IsValueSet("distinguishedName"))
        {
            result.Set(
                "distinguishedName",
                adObject.DistinguishedName.ParseExtendedDN());
        }

        return result;
    }

    /// <summary>
    /// Names are looked up in escaped form; unknown attributes and properties already set are left
    /// alone. A conversion failure is logged and swallowed, so one bad attribute does not stop the
    /// rest of the entry from converting.
    /// </summary>
    private void SetGraphProperty(GraphObject result, SearchResultEntry adObject, string attributeName)
    {
        AdSchemaAttribute adProperty = adSchema.GetAttribute(attributeName.EscapeLdapName());
        if (adProperty == null
            || result.IsValueSet(adProperty.LdapDisplayName))
            return;

        try
        {
            DirectoryAttribute attribute = adObject.Attributes[attributeName];
            propertyConverter.Convert(result, attribute, adProperty);
        }
        catch (Exception ex)
        {
            logger.Warn($"Failed to convert {attributeName} value. Object: {adObject.DistinguishedName}", ex);
        }
    }

    /// <summary>
    /// Non-link properties are converted directly into modifications. Link properties whose values
    /// are graph objects are collected and resolved in a second pass, one GUID lookup per
    /// attribute. Each becomes a Replace with the found DNs, and a GUID missing from the lookup
    /// throws ObjectIdNoFoundException. Properties unknown to the schema are logged and skipped.
    /// </summary>
    private async Task<DirectoryAttributeModificationCollection> ConvertToAdAsync(GraphObject graphObject, AdDomain domain)
    {
        if (graphObject is null)
            return null;

        DirectoryAttributeModificationCollection adObject = new();

        Dictionary<string, IEnumerable<Guid>> dnReferences = new();

        foreach (string propName in graphObject.Properties.Keys)
        {
            AdSchemaAttribute adProperty = adSchema.GetAttribute(propName);
            if (adProperty == null)
            {
                logger.WarnFormat("Attribute not found in schema: {0}", propName);
                continue;
            }

            if (adProperty.Link != null)
            {
                // A link value that is not a graph object or a list made only of graph objects
                // gives null and falls through to the normal converter.
                IEnumerable<Guid> value = GetIdFromGraph(graphObject.Get(propName));
                if (value != null)
                {
                    dnReferences[adProperty.LdapDisplayName] = value;
                    continue;
                }
            }

            propertyConverter.ConvertGraphProperty(adProperty, graphObject, adObject);
        }

        foreach (var item in dnReferences)
        {
            var result = await lookup.LookupGuidsAsync(item.Value, domain);

            List<string> dnList = new();
            foreach (Guid guid in item.Value)
            {
                if (!result.TryGetValue(guid, out SearchResultEntry entry))
                    throw new ObjectIdNoFoundException(guid);

                dnList.Add(entry.DistinguishedName);
            }

            DirectoryAttributeModification mod = new()
            {
                Name = item.Key.UnEscapeLdapName(),
                Operation = DirectoryAttributeOperation.Replace
            };
            mod.AddRange(dnList.ToArray());

            adObject.Add(mod);
        }

        return adObject;
    }

    /// <summary>
    /// A single graph object yields its id, or else its objectGuid, or else the all-zero GUID. A
    /// list yields the ids of its items only when every item is a graph object. Example: two graph
    /// objects and one string give counts 2 and 3, so null is returned. An id that is not GUID text
    /// makes Guid.Parse throw FormatException.
    /// </summary>
    private static IEnumerable<Guid> GetIdFromGraph(object value)
    {
        if (value is GraphObject member)
        {
            return new[] { Guid.Parse(member.GetId() ?? member.Get<Guid>("objectGuid", Guid.Empty).ToString()) };
        }

        if (value is IList entities)
        {
            IEnumerable<GraphObject> list = entities.OfType<GraphObject>();
            if (list.Count() == entities.Count)
            {
                return list.SelectMany((a) => GetIdFromGraph(a));
            }
        }

        return null;
    }
}
