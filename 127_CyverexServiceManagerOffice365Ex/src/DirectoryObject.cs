/*
 * Describes a directory entry as a property bag. Each member reads through the inherited GetMember
 * with its declared type and writes through SetMember, so the class holds no fields of its own. It
 * adds naming, classification and timestamp members to DirectoryPresentationObject.
 */
using System.Text.Json.Serialization;

namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

public class DirectoryObject : DirectoryPresentationObject
{
    public string distinguishedName {get{return GetMember<string>();}set{SetMember(value);}}
    public string exchangeVersion {get{return GetMember<string>();}set{SetMember(value);}}
    public Guid guid {get{return GetMember<Guid>();}set{SetMember(value);}}
    public string name {get{return GetMember<string>();}set{SetMember(value);}}
    public string objectCategory {get{return GetMember<string>();}set{SetMember(value);}}
    public string[] objectClass {get{return GetMember<string[]>();}set{SetMember(value);}}
    public string organizationId {get{return GetMember<string>();}set{SetMember(value);}}
    
    /// <summary>
    /// Local and UTC timestamps are separate members, and each setter passes only its own value.
    /// Nothing here keeps a pair such as whenChanged and whenChangedUTC in step.
    /// </summary>
    public DateTime whenChanged {get{return GetMember<DateTime>();}set{SetMember(value);}}
    public DateTime whenChangedUTC {get{return GetMember<DateTime>();}set{SetMember(value);}}
    public DateTime whenCreated {get{return GetMember<DateTime>();}set{SetMember(value);}}
    public DateTime whenCreatedUTC {get{return GetMember<DateTime>();}set{SetMember(value);}}
    public Guid exchangeObjectId {get{return GetMember<Guid>();}set{SetMember(value);}}
    
}
