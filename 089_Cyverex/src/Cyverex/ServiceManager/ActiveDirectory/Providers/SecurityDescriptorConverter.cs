using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Cache.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;
using System.DirectoryServices.Protocols;
using System.Security.AccessControl;
using System.Security.Principal;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers;

/// <summary>
/// Convert Native AD objects to ServiceManager model
/// </summary>
public class SecurityDescriptorConverter : ISecurityDescriptorConverter
{
    private ILog log;
    private readonly ICacheService cacheService;
    private readonly ISidLookupService sidLookup;
    private readonly IAdSchemaLookup schemaLookup;

    /// <summary>
    /// Construct converter
    /// </summary>
    /// <param name="sidLookup">SID lookup</param>
    /// <param name="cacheService">Cache service</param>
    /// <param name="log">Log</param>
    /// <param name="schemaLookup">Schema lookup</param>
    public SecurityDescriptorConverter(
            ILog log,
            ICacheService cacheService,
            ISidLookupService sidLookup,
            IAdSchemaLookup schemaLookup)
    {
        this.sidLookup = sidLookup;
        this.cacheService = cacheService;
        this.log = log;
        this.schemaLookup = schemaLookup;
    }

    /// <summary>
    /// Convert nTSecurityDescriptor to ServiceManager model
    /// </summary>
    /// <param name="domainId">Domain id (securityPrincipal resolving scope)</param>
    /// <param name="ntSd">nTSecurityDescriptor value</param>
    public Task<securityDescriptor> ConvertSecurityDescriptorAsync(string domainId, byte[] ntSd)
    {
        // The binary form is parsed from offset 0, so the array must begin with the descriptor.
        var raw = new RawSecurityDescriptor(ntSd, 0);

        return InternalConvertSDAsync(domainId, raw);
    }

    /// <summary>
    /// Convert security descriptor sddlForm to ServiceManager model
    /// </summary>
    /// <param name="domainId">Domain id (securityPrincipal resolving scope)</param>
    /// <param name="sddlForm">Security descriptor SDDL form</param>
    /// <returns></returns>
    public Task<securityDescriptor> ConvertSecurityDescriptorAsync(string domainId, string sddlForm)
    {
        var raw = new RawSecurityDescriptor(sddlForm);

        return InternalConvertSDAsync(domainId, raw);
    }

    /// <summary>
    /// Convert security descriptor type
    /// </summary>
    /// <param name="domainId">Domain id (securityPrincipal resolving scope)</param>
    /// <param name="rawSd">Security descriptor</param>
    /// <returns></returns>
    public Task<securityDescriptor> ConvertSecurityDescriptorAsync(string domainId, RawSecurityDescriptor rawSd)
    {
        return InternalConvertSDAsync(domainId, rawSd);
    }

    /// <summary>
    /// Convert AD SD to ServiceManager securityDescriptor
    /// </summary>
    /// <param name="domainId"></param>
    /// <param name="rawSd"></param>
    /// <returns></returns>
    private async Task<securityDescriptor> InternalConvertSDAsync(string domainId, RawSecurityDescriptor rawSd)
    {
        // Convert descriptor to Graph

        var graphSd = new securityDescriptor
        {
            // Owner

            owner = await ConvertToSecurityPrincipalAsync(rawSd.Owner?.ToString(), domainId),

            // ACL (DACL)

            dacl = await ConvertAclAsync(rawSd.DiscretionaryAcl, domainId),

            // Audit ACL (SACL)

            sacl = await ConvertAclAsync(rawSd.SystemAcl, domainId),

            // Group

            group = await ConvertToSecurityPrincipalAsync(rawSd.Group?.ToString(), domainId)
        };

        return graphSd;
    }

    /// <summary>
    /// Convert AD ACL to ServiceManager accessControlEntry
    /// </summary>
    /// <param name="acl"></param>
    /// <param name="domainId"></param>
    /// <returns></returns>
    private async Task<accessControlEntry[]?> ConvertAclAsync(RawAcl acl, string domainId)
    {
        // If ACL is null, don't convert

        if (acl == null)
        {
            // A missing ACL yields null rather than an empty array, so callers can tell an absent
            // DACL or SACL from an empty one.
            return null;
        }

        // Convert ACL

        var result = new List<accessControlEntry>();

        // The index counts only explicit ACEs, so it is their position after inherited ones are
        // skipped; UpdateAcl later sorts by it.
        int index = 0;

        foreach (GenericAce ace in acl)
        {
            // If this (existing) ACE was inherited from parent

            if (ace.IsInherited)
            {
                // Ignore ACE

                continue;
            }

            // Convert

            result.Add(await ConvertAceAsync(ace, domainId, index++));
        }

        return result.ToArray();
    }

    /// <summary>
    /// Convert AD ACE to ServiceManager accessControlEntry
    /// </summary>
    /// <param name="ace"></param>
    /// <param name="domainId"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    private async Task<accessControlEntry> ConvertAceAsync(GenericAce ace, string domainId, int index)
    {
        // Get security principal

        securityPrincipal? principal = null;

        // Custom ACEs carry no SID and keep a null principal.
        if (ace is KnownAce knownAce)
        {
            principal = await ConvertToSecurityPrincipalAsync(knownAce.SecurityIdentifier.ToString(), domainId);
        }

        // Function to get display name for given class/attribute

        string getObjectAceType(Guid typeGuid)
        {
            // If none specified, return null

            if (typeGuid == Guid.Empty)
            {
                // An empty GUID means the ACE applies to every class or property, so no name is
                // given.
                return null;
            }

            // Try to get localized name for given type

            string? name = schemaLookup.GetPropertyName(typeGuid)
                ?? schemaLookup.GetClassName(typeGuid)
                ?? schemaLookup.GetPropertySetName(typeGuid);

            // If couldn't get type name for this GUID

            if (string.IsNullOrEmpty(name))
            {
                // When no schema name is found, the GUID string is returned as the name, so
                // callers always get a non-empty value for a non-empty GUID.
                log.Debug($"Failed to resolve AD schema type {typeGuid}");

                return typeGuid.ToString();
            }

            // Return name

            return name;
        }

        // Convert native ACE to ServiceManager model

        var aceType = new Dictionary<Type, Func<accessControlEntry>> {
            {
                // Object ACE
                typeof(ObjectAce),

                () => {
                    // We need to convert GUIDs to string

                    var objectAce = (ace as ObjectAce)!;

                    // Create GuidAccess from object ACE type and inherited object ACE type

                    return new objectAccessControlEntry
                    {
                        objectAceFlags = (objectAceFlags)objectAce.ObjectAceFlags,
                        inheritedObjectAceType = objectAce.InheritedObjectAceType.ToString(),
                        inheritedObjectAceTypeName = getObjectAceType(objectAce.InheritedObjectAceType),
                        objectAceType = objectAce.ObjectAceType.ToString(),
                        objectAceTypeName = getObjectAceType(objectAce.ObjectAceType),

                        // copy values to new object

                        aceQualifier = (aceQualifier)objectAce.AceQualifier,
                        accessMask = (accessMask)objectAce.AccessMask,
                        principal = principal,
                        opaque = objectAce.GetOpaque(),
                        isCallback = objectAce.IsCallback,
                    };
                }
            },
            {
                // Common ACE

                typeof(CommonAce),

                () => {
                    // Copy values

                    return new commonAccessControlEntry
                    {
                        aceQualifier = (aceQualifier)(ace as CommonAce)!.AceQualifier,
                        opaque = (ace as CommonAce)!.GetOpaque(),
                        accessMask = (accessMask)(ace as KnownAce)!.AccessMask,
                        principal = principal,
                        isCallback = (ace as CommonAce)!.IsCallback,
                    };
                }
            },
            {
                // Compound ACE

                typeof(CompoundAce),

                () => {
                    return new compoundAccessControlEntry
                    {
                        compoundAceType = (compoundAceType)(ace as CompoundAce)!.CompoundAceType,
                        accessMask = (accessMask)(ace as KnownAce)!.AccessMask,
                        principal = principal,
                    };
                }
            },
            {
                // Custom ACE

                typeof(CustomAce),

                () => {
                    return new customAccessControlEntry
                    {
                        opaque = (ace as CustomAce)!.GetOpaque(),
                        aceType = (aceType)ace.AceType
                    };
                }
            }
        };

        // Lookup uses the exact runtime type, so an ACE type not in the dictionary throws
        // KeyNotFoundException.
        var result = aceType[ace.GetType()]();

        // Copy common properties

        result.index = index;

        // Always false here, because ConvertAclAsync skips inherited ACEs before calling this
        // method.
        result.isInherited = ace.IsInherited;

        // Flags are copied only when non-zero, so zero flags stay at the model's default.
        if ((byte)ace.AceFlags != 0)
        {
            result.aceFlags = (aceFlags)ace.AceFlags;
        }

        if (ace.AuditFlags != 0)
        {
            result.auditFlags = (auditFlags)ace.AuditFlags;
        }

        if (ace.InheritanceFlags != 0)
        {
            result.inheritanceFlags = (inheritanceFlags)ace.InheritanceFlags;
        }

        if (ace.PropagationFlags != 0)
        {
            result.propagationFlags = (propagationFlags)ace.PropagationFlags;
        }

        return result;
    }

    /// <summary>
    /// Convert SID to securityPrincipal
    /// </summary>
    /// <param name="sid">SID</param>
    /// <param name="domainId">Domain id</param>
    /// <returns></returns>
    public async Task<securityPrincipal?> ConvertToSecurityPrincipalAsync(string? sid, string domainId)
    {
        // If SID is empty (for example ACE with no user ;)

        if (string.IsNullOrEmpty(sid))
        {
            return null;
        }

        // Try to get principal

        var timeSpan = TimeSpan.FromHours(5);

        // The key is scoped by domain because the same SID may resolve differently per domain; a
        // resolved principal stays cached for 5 hours.
        var cacheKey = $"sd_{domainId}/{sid}";

        securityPrincipal? principal = null;

        // A lookup failure is only logged, so one unresolvable SID does not fail the whole
        // descriptor conversion.
        try
        {
            principal = await cacheService.GetOrAddAbsoluteAsync(cacheKey, async () =>
            {
                return await sidLookup.LookupPrincipalAsync(domainId, sid!, true);

            }, timeSpan);
        }
        catch (Exception e)
        {
            // Log to error log

            log.Warn($"Failed to lookup {cacheKey} : {e.Message}");
        }

        // If failed to resolve SID, report it just so the way it is

        if (principal == null)
        {
            // The fallback uses the SID itself as the name so the entry still shows, and it is not
            // cached, so a later call tries the lookup again.
            principal = new securityPrincipal
            {
                sid = sid,
                objectName = sid,
                objectPath = "undefined",
                linkType = "microsoft.ad.directoryObject",
            };
        }

        return principal;
    }

    /// <summary>
    /// Update current native NT security descriptor with graph securityDescriptor
    /// </summary>
    /// <param name="currentNTSD"></param>
    /// <param name="owner"></param>
    /// <param name="dacl"></param>
    /// <param name="sacl"></param>
    /// <param name="group"></param>
    public byte[] UpdateSecurityDescriptor(byte[] currentNTSD, GraphObject owner, GraphObject[] dacl, GraphObject[] sacl, GraphObject group)
    {
        // Parse current security descriptor

        var ntSd = new RawSecurityDescriptor(currentNTSD, 0);

        // Update owner

        UpdateOwner(ntSd, owner);

        // Update group

        UpdateGroup(ntSd, group);

        // Update ACLs

        UpdateAcl(ntSd.DiscretionaryAcl, dacl);
        // A null SACL in the parsed descriptor leaves it untouched even when sacl is given,
        // because UpdateAcl returns early on a null target.
        UpdateAcl(ntSd.SystemAcl, sacl);

        // Get resulting binary form of ACLs

        var sd = new byte[ntSd.BinaryLength];

        // The buffer is sized from BinaryLength after all changes, so it matches the rewritten
        // ACLs.
        ntSd.GetBinaryForm(sd, 0);

        // Return binary form

        return sd;
    }

    /// <summary>
    /// Update raw SD owner
    /// </summary>
    /// <param name="rawSd"></param>
    /// <param name="owner"></param>
    private void UpdateOwner(GenericSecurityDescriptor rawSd, GraphObject owner)
    {
        // If owner is null, don't change existing value

        if (owner == null)
        {
            // Only a null owner keeps the current value; an owner object without a valid "sid"
            // makes the SecurityIdentifier constructor throw.
            return;
        }

        // Create SID

        rawSd.Owner = new SecurityIdentifier(owner.Get<string>("sid"));
    }

    /// <summary>
    /// Update group
    /// </summary>
    /// <param name="rawSd"></param>
    /// <param name="group"></param>
    private void UpdateGroup(GenericSecurityDescriptor rawSd, GraphObject group)
    {
        // If group is null, don't change existing value

        if (group == null)
        {
            return;
        }

        // Create SID

        rawSd.Group = new SecurityIdentifier(group.Get<string>("sid"));
    }

    /// <summary>
    /// Update ACL native object from graph object
    /// </summary>
    /// <param name="targetAcl"></param>
    /// <param name="srcAcl"></param>
    private void UpdateAcl(RawAcl targetAcl, GraphObject[] srcAcl)
    {
        // If specified srcAcl is null, don't update

        if (srcAcl == null || targetAcl == null)
        {
            // Null srcAcl leaves the ACL unchanged, while an empty array clears every entry
            // including inherited ones.
            return;
        }

        // Clear target ACL

        for (int i = 0; i < targetAcl.Count;)
        {
            // i is never advanced, since each removal shifts the next ACE to index 0 until the ACL
            // is empty.
            targetAcl.RemoveAce(i);
        }

        // Convert graph objects to AD ACEs

        IEnumerable<GenericAce> graphAcl = srcAcl
            .Where(a => a.Get("isInherited", false) == false)
            .OrderBy(a => a.Get("aceQualifier", aceQualifier.AccessAllowed) == aceQualifier.AccessDenied
                ? a.Get("index", 0) - srcAcl.Length
                : a.Get("index", 0))
            .Select(ConvertToTargetAce)
            .Where(a => a != null);

        // Deny ACEs sort before allow ACEs because the array length is subtracted from their
        // index. For example, with 4 entries a deny at index 3 sorts as -1, ahead of an allow at
        // 0. Entries that are marked inherited or have an unknown type are dropped.
        foreach (GenericAce ace in graphAcl)
        {
            // Add at the end (AD ACL automatically gets defrag executed)

            targetAcl.InsertAce(targetAcl.Count, ace);
        }
    }

    /// <summary>
    /// Convert graph ace to target ACE
    /// </summary>
    /// <param name="baseace">Graph object type</param>
    /// <returns></returns>
    private GenericAce ConvertToTargetAce(GraphObject baseace)
    {
        // The type string picks the ACE class; any other type yields null, which UpdateAcl filters
        // out.
        var type = baseace.GetObjectType();

        return type switch
        {
            "microsoft.ad.objectAccessControlEntry" =>
                // Object ACE

                new ObjectAce(
                    (AceFlags)baseace.ToDerivedType<objectAccessControlEntry>().aceFlags,
                    (AceQualifier)baseace.ToDerivedType<objectAccessControlEntry>().aceQualifier,
                    (int)baseace.ToDerivedType<objectAccessControlEntry>().accessMask,
                    new SecurityIdentifier(baseace.ToDerivedType<objectAccessControlEntry>().principal.sid),
                    (ObjectAceFlags)baseace.ToDerivedType<objectAccessControlEntry>().objectAceFlags,
                    Guid.TryParse(baseace.ToDerivedType<objectAccessControlEntry>().objectAceType, out Guid objectAceGuid) ? objectAceGuid : Guid.Empty,
                    Guid.TryParse(baseace.ToDerivedType<objectAccessControlEntry>().inheritedObjectAceType, out Guid inheritedObjectAceGuid) ? inheritedObjectAceGuid : Guid.Empty,
                    baseace.ToDerivedType<objectAccessControlEntry>().isCallback == true,
                    baseace.ToDerivedType<objectAccessControlEntry>().opaque),
            "microsoft.ad.commonAccessControlEntry" =>
                // Common ACE

                new CommonAce(
                    (AceFlags)baseace.ToDerivedType<commonAccessControlEntry>().aceFlags,
                    (AceQualifier)baseace.ToDerivedType<commonAccessControlEntry>().aceQualifier,
                    (int)baseace.ToDerivedType<commonAccessControlEntry>().accessMask,
                    new SecurityIdentifier(baseace.ToDerivedType<commonAccessControlEntry>().principal.sid),
                    baseace.ToDerivedType<commonAccessControlEntry>().isCallback == true,
                    baseace.ToDerivedType<commonAccessControlEntry>().opaque),
            "microsoft.ad.compoundAccessControlEntry" =>
                // Compund ACE

                new CompoundAce(
                    (AceFlags)baseace.ToDerivedType<compoundAccessControlEntry>().aceFlags,
                    (int)baseace.ToDerivedType<compoundAccessControlEntry>().accessMask,
                    (CompoundAceType)baseace.ToDerivedType<compoundAccessControlEntry>().compoundAceType,
                    new SecurityIdentifier(baseace.ToDerivedType<compoundAccessControlEntry>().principal.sid)),
            "microsoft.ad.customAccessControlEntry" =>
                // Custom

                new CustomAce(
                    (AceType)baseace.ToDerivedType<customAccessControlEntry>().aceType,
                    (AceFlags)baseace.ToDerivedType<customAccessControlEntry>().aceFlags,
                    baseace.ToDerivedType<customAccessControlEntry>().opaque),
            _ => null,
        };
    }
}
