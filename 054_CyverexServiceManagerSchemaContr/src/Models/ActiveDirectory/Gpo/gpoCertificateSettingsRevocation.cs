/*
 * Holds certificate revocation options: two policyState switches, a nullable validity extension
 * and registry settings. They are stored by key, and the constructor tags the object
 * microsoft.ad.gpoCertificateSettingsRevocation.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoCertificateSettingsRevocation : gpoPolicySetting
{
    public gpoCertificateSettingsRevocation() : base()
    {
        this.SetObjectType("microsoft.ad.gpoCertificateSettingsRevocation");
    }

    public policyState preferCRLsOverOCSP
    {
        get { return GetMember<policyState>("preferCRLsOverOCSP"); }
        set { SetMember(value, "preferCRLsOverOCSP"); }
    }

    public policyState allowLongerResponseLifetime
    {
        get { return GetMember<policyState>("allowLongerResponseLifetime"); }
        set { SetMember(value, "allowLongerResponseLifetime"); }
    }

    /// <summary>
    /// This is a nullable long, so a missing extension can be null rather than zero, and no unit or
    /// bound is checked here.
    /// </summary>
    public long? validityPeriodExtension
    {
        get { return GetMember<long?>("validityPeriodExtension"); }
        set { SetMember(value, "validityPeriodExtension"); }
    }

    /// <summary>
    /// Holds the array of registry values, as in the other setting classes of this namespace.
    /// </summary>
    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }
}
