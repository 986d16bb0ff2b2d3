/*
 * Models Encrypting File System options as one policy setting: eleven policyState switches, two
 * nullable numbers, a template name and the registry values behind them. Every property passes its
 * own name as the member key to GetMember and SetMember, so a renamed property keeps its old key
 * unless the string changes too. The constructor sets the object type microsoft.ad.gpoEFSSettings
 * after the base constructor has run.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoEFSSettings : gpoPolicySetting
{
    public gpoEFSSettings() : base()
    {
        this.SetObjectType("microsoft.ad.gpoEFSSettings");
    }

    public policyState allowEFS
    {
        get { return GetMember<policyState>("allowEFS"); }
        set { SetMember(value, "allowEFS"); }
    }

    public policyState encryptMyDocs
    {
        get { return GetMember<policyState>("encryptMyDocs"); }
        set { SetMember(value, "encryptMyDocs"); }
    }

    public policyState symmetricKey
    {
        get { return GetMember<policyState>("symmetricKey"); }
        set { SetMember(value, "symmetricKey"); }
    }

    public policyState allowSelfSigned
    {
        get { return GetMember<policyState>("allowSelfSigned"); }
        set { SetMember(value, "allowSelfSigned"); }
    }

    /// <summary>
    /// This is only a policyState switch; the timeout amount itself is the separate nullable
    /// cacheTimeout member.
    /// </summary>
    public policyState cacheTimeoutOccurs
    {
        get { return GetMember<policyState>("cacheTimeoutOccurs"); }
        set { SetMember(value, "cacheTimeoutOccurs"); }
    }

    public policyState cacheFlushOnWorkstationLock
    {
        get { return GetMember<policyState>("cacheFlushOnWorkstationLock"); }
        set { SetMember(value, "cacheFlushOnWorkstationLock"); }
    }

    public policyState requireSmartCard
    {
        get { return GetMember<policyState>("requireSmartCard"); }
        set { SetMember(value, "requireSmartCard"); }
    }

    public policyState pageFileEncryption
    {
        get { return GetMember<policyState>("pageFileEncryption"); }
        set { SetMember(value, "pageFileEncryption"); }
    }

    public policyState enableKeyBackup
    {
        get { return GetMember<policyState>("enableKeyBackup"); }
        set { SetMember(value, "enableKeyBackup"); }
    }

    /// <summary>
    /// This member and requireEllipticCurveCryptography are stored independently, and this class
    /// does not check them against each other.
    /// </summary>
    public policyState noEllipticCurveCryptography
    {
        get { return GetMember<policyState>("noEllipticCurveCryptography"); }
        set { SetMember(value, "noEllipticCurveCryptography"); }
    }

    public policyState requireEllipticCurveCryptography
    {
        get { return GetMember<policyState>("requireEllipticCurveCryptography"); }
        set { SetMember(value, "requireEllipticCurveCryptography"); }
    }

    public long? cacheTimeout
    {
        get { return GetMember<long?>("cacheTimeout"); }
        set { SetMember(value, "cacheTimeout"); }
    }

    /// <summary>
    /// This is a nullable key length, and no allowed sizes are checked here, so any long or null
    /// can be stored.
    /// </summary>
    public long? keyLen
    {
        get { return GetMember<long?>("keyLen"); }
        set { SetMember(value, "keyLen"); }
    }

    /// <summary>
    /// This is plain text and is not resolved against any template in this class.
    /// </summary>
    public string templateName
    {
        get { return GetMember<string>("templateName"); }
        set { SetMember(value, "templateName"); }
    }

    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }
}
