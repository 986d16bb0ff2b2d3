/*
 * Extends gpoCertificate with a certificate type string and stamps the object type
 * microsoft.ad.gpoAutomaticCertificate after the base constructor runs.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoAutomaticCertificate : gpoCertificate
{
    public gpoAutomaticCertificate() : base()
    {
        this.SetObjectType("microsoft.ad.gpoAutomaticCertificate");
    }

    /// <summary>
    /// This is free text, not checked against a fixed set of types.
    /// </summary>
    public string certificateType
    {
        get { return GetMember<string>("certificateType"); }
        set { SetMember(value, "certificateType"); }
    }
}
