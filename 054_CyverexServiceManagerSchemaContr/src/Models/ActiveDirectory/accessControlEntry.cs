/*
 * Models Active Directory access control entries, per-attribute replication metadata and link
 * objects as GraphObject subclasses. Every property reads and writes through the base class's
 * GetMember and SetMember instead of a backing field. The abstract accessControlEntry holds the
 * fields that all entry kinds share. The three concrete entry kinds each call SetObjectType with a
 * fixed string in their parameterless constructor, so that string is set whenever one of them is
 * created that way.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

/// <summary>
/// Abstract, so only the common, compound and custom subclasses can be created. The base class sets
/// no object type of its own.
/// </summary>
public abstract class accessControlEntry : GraphObject
{
    public int index { get { return GetMember<int>(); } set { SetMember(value); } }

    public aceFlags aceFlags { get { return GetMember<aceFlags>(); } set { SetMember(value); } }

    public auditFlags auditFlags { get { return GetMember<auditFlags>(); } set { SetMember(value); } }

    public inheritanceFlags inheritanceFlags { get { return GetMember<inheritanceFlags>(); } set { SetMember(value); } }

    public bool isInherited { get { return GetMember<bool>(); } set { SetMember(value); } }

    public propagationFlags propagationFlags { get { return GetMember<propagationFlags>(); } set { SetMember(value); } }

    public accessMask accessMask { get { return GetMember<accessMask>(); } set { SetMember(value); } }

    public securityPrincipal principal { get { return GetMember<securityPrincipal>(); } set { SetMember(value); } }

    public aceQualifier aceQualifier { get { return GetMember<aceQualifier>(); } set { SetMember(value); } }


}

public class activeDirectoryLink : softLink
{
}

public class attributeMetadata : GraphObject
{
    public string name { get { return GetMember<string>(); } set { SetMember(value); } }
    public DateTime lastChangeTime { get { return GetMember<DateTime>(); } set { SetMember(value); } }
    public Guid originatingSourceId { get { return GetMember<Guid>(); } set { SetMember(value); } }

    public string originatingSource { get { return GetMember<string>(); } set { SetMember(value); } }
    public int version { get { return GetMember<int>(); } set { SetMember(value); } }
    public long originatingUsn { get { return GetMember<long>(); } set { SetMember(value); } }
    public long localUsn { get { return GetMember<long>(); } set { SetMember(value); } }



    /// <summary>
    /// Falls back to the GUID's text only when originatingSource is null, and an empty string is
    /// printed as is. lastChangeTime and originatingSourceId are value types, so both always print
    /// something.
    /// </summary>
    public override string ToString()
    {
        return $"{name} Time: {lastChangeTime} Source: {originatingSource ?? originatingSourceId.ToString()}";
    }

}

public class commonAccessControlEntry : accessControlEntry
{
    public commonAccessControlEntry()
    {
        this.SetObjectType("microsoft.ad.commonAccessControlEntry");
    }

    public byte[] opaque { get { return GetMember<byte[]>(); } set { SetMember(value); } }

    public bool isCallback { get { return GetMember<bool>(); } set { SetMember(value); } }

}

public class compoundAccessControlEntry : accessControlEntry
{
    public compoundAccessControlEntry()
    {
        this.SetObjectType("microsoft.ad.compoundAccessControlEntry");
    }

    public compoundAceType compoundAceType { get { return GetMember<compoundAceType>(); } set { SetMember(value); } }
}

public class compoundLink : GraphObject
{
    /// <summary>
    /// The verbatim @ prefix lets the keyword object be used as the property name. Both this member
    /// and additionalValue carry LookupKey.
    /// </summary>
    [LookupKey]

    public softLink @object { get { return GetMember<softLink>(); } set { SetMember(value); } }

    [LookupKey]
    public string additionalValue { get { return GetMember<string>(); } set { SetMember(value); } }
}

public class customAccessControlEntry : accessControlEntry
{
    public customAccessControlEntry()
    {
        this.SetObjectType("microsoft.ad.customAccessControlEntry");
    }

    /// <summary>
    /// This opaque is declared separately from the one in commonAccessControlEntry, so the two
    /// entry types share no base member for the raw bytes.
    /// </summary>
    public byte[] opaque { get { return GetMember<byte[]>(); } set { SetMember(value); } }

    public aceType aceType { get { return GetMember<aceType>(); } set { SetMember(value); } }


}
