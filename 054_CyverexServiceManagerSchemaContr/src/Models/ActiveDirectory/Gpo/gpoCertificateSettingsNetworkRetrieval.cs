/*
 * Models network retrieval options for certificates: one policyState switch, three nullable
 * numeric timings and the registry values behind them. Every property passes its own name as the
 * member key. The constructor sets the object type
 * microsoft.ad.gpoCertificateSettingsNetworkRetrieval after base construction.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoCertificateSettingsNetworkRetrieval : gpoPolicySetting
{
    public gpoCertificateSettingsNetworkRetrieval() : base()
    {
        this.SetObjectType("microsoft.ad.gpoCertificateSettingsNetworkRetrieval");
    }

    public policyState allowUserCertRetrieval
    {
        get { return GetMember<policyState>("allowUserCertRetrieval"); }
        set { SetMember(value, "allowUserCertRetrieval"); }
    }

    /// <summary>
    /// The three timing values are long?, so an unset timing can be null, and no unit or range is
    /// enforced in this class.
    /// </summary>
    public long? defaultURLRetrievalTime
    {
        get { return GetMember<long?>("defaultURLRetrievalTime"); }
        set { SetMember(value, "defaultURLRetrievalTime"); }
    }

    public long? defaultPathValidationRetrievalTime
    {
        get { return GetMember<long?>("defaultPathValidationRetrievalTime"); }
        set { SetMember(value, "defaultPathValidationRetrievalTime"); }
    }

    public long? cossCertDownloadTime
    {
        get { return GetMember<long?>("cossCertDownloadTime"); }
        set { SetMember(value, "cossCertDownloadTime"); }
    }

    public gpoRegistrySetting[] registrySettings
    {
        get { return GetMember<gpoRegistrySetting[]>("registrySettings"); }
        set { SetMember(value, "registrySettings"); }
    }
}
