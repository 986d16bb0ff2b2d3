/*
 * Extends accessControlEntry with the object-specific parts of an entry: opaque bytes, a callback
 * flag, object ACE flags, and the object and inherited object types, each held both as a value and
 * as a name. The constructor sets the object type microsoft.ad.objectAccessControlEntry, and each
 * property uses its own name as the key.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;

public class objectAccessControlEntry : accessControlEntry
{

    public objectAccessControlEntry()
    {
        this.SetObjectType("microsoft.ad.objectAccessControlEntry");
    }

    /// <summary>
    /// The raw bytes are kept as given, and this class does not interpret them.
    /// </summary>
    public byte[] opaque
    {
        get { return GetMember<byte[]>("opaque"); }
        set { SetMember(value, "opaque"); }
    }

    public bool isCallback
    {
        get { return GetMember<bool>("isCallback"); }
        set { SetMember(value, "isCallback"); }
    }

    public objectAceFlags objectAceFlags
    {
        get { return GetMember<objectAceFlags>("objectAceFlags"); }
        set { SetMember(value, "objectAceFlags"); }
    }

    /// <summary>
    /// Type values and their names are separate members, and nothing here keeps a name in step with
    /// its value.
    /// </summary>
    public string inheritedObjectAceTypeName
    {
        get { return GetMember<string>("inheritedObjectAceTypeName"); }
        set { SetMember(value, "inheritedObjectAceTypeName"); }
    }

    public string objectAceTypeName
    {
        get { return GetMember<string>("objectAceTypeName"); }
        set { SetMember(value, "objectAceTypeName"); }
    }

    public string inheritedObjectAceType
    {
        get { return GetMember<string>("inheritedObjectAceType"); }
        set { SetMember(value, "inheritedObjectAceType"); }
    }

    public string objectAceType
    {
        get { return GetMember<string>("objectAceType"); }
        set { SetMember(value, "objectAceType"); }
    }
}
