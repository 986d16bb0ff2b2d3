/*
 * Captures certificate auto-enrollment options as a policy setting: four policyState switches, a
 * nullable notification percentage, a store name string and the underlying registry values. Each
 * property forwards to GetMember and SetMember under a key equal to its own name. The constructor
 * fixes the object type to microsoft.ad.gpoAutoEnrollmentSettings after base construction.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoAutoEnrollmentSettings : gpoPolicySetting
{
    public gpoAutoEnrollmentSettings() : base()
    {
        this.SetObjectType("microsoft.ad.gpoAutoEnrollmentSettings");
    }

    public policyState enrollCertificatesAutomatically
    {
        get { return GetMember<policyState>("enrollCertificatesAutomatically"); }
        set { SetMember(value, "enrollCertificatesAutomatically"); }
    }

    public policyState renewUpdateRevoke
    {
        get { return GetMember<policyState>("renewUpdateRevoke"); }
        set { SetMember(value, "renewUpdateRevoke"); }
    }

    public policyState updateTemplates
    {
        get { return GetMember<policyState>("updateTemplates"); }
        set { SetMember(value, "updateTemplates"); }
    }

    public policyState expiryNotification
    {
        get { return GetMember<policyState>("expiryNotification"); }
        set { SetMember(value, "expiryNotification"); }
    }

    /// <summary>
    /// It is nullable, so an unset value can be stored as null, and no range check is made here.
    /// </summary>
    public long? notifyPercent
    {
        get { return GetMember<long?>("notifyPercent"); }
        set { SetMember(value, "notifyPercent"); }
    }

    /// <summary>
    /// This is a single string, and this class does no splitting or parsing of it.
    /// </summary>
    public string notifyStoreNames
    {
        get { return GetMember<string>("notifyStoreNames"); }
        set { SetMember(value, "notifyStoreNames"); }
    }

    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }
}
