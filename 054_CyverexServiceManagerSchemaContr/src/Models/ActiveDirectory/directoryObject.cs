/*
 * Extends entity with Active Directory fields: a nullable parent GUID, the security descriptor's
 * owner, group, permission and audit entries, and replication metadata arrays. The security
 * descriptor and metadata members are marked Heavy, and the two metadata arrays are also Computed
 * and System. Every value goes through GetMember and SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class directoryObject : entity
{
    /// <summary>
    /// Nullable, so a missing parent can be told apart from any stored GUID.
    /// </summary>
    public Guid? parentGUID { get { return GetMember<Guid?>(); } set { SetMember(value); } }

    [Heavy]

    public securityPrincipal securityDescriptorOwner { get { return GetMember<securityPrincipal>(); } set { SetMember(value); } }

    [Heavy]

    public securityPrincipal securityDescriptorGroup { get { return GetMember<securityPrincipal>(); } set { SetMember(value); } }

    [Heavy]

    public accessControlEntry[] securityDescriptorAccessPermissions { get { return GetMember<accessControlEntry[]>(); } set { SetMember(value); } }

    [Heavy]
    public accessControlEntry[] securityDescriptorAuditEntries { get { return GetMember<accessControlEntry[]>(); } set { SetMember(value); } }

    [Computed]
    [Heavy]
    [System]
    public attributeMetadata[] attributeMetadata { get { return GetMember<attributeMetadata[]>(); } set { SetMember(value); } }

    [Computed]
    [Heavy]
    [System]
    public linkAttributeMetadata[] linkAttributeMetadata { get { return GetMember<linkAttributeMetadata[]>(); } set { SetMember(value); } }

    [System]
    public bool unmanaged { get { return GetMember<bool>(); } set { SetMember(value); } }


}
