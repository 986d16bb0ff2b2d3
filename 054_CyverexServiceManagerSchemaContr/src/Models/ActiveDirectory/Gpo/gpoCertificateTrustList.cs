/*
 * Adds an effective date to a gpoCertificate and stamps the object type
 * microsoft.ad.gpoCertificateTrustList in the constructor.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoCertificateTrustList : gpoCertificate
{
    public gpoCertificateTrustList() : base()
    {
        this.SetObjectType("microsoft.ad.gpoCertificateTrustList");
    }

    /// <summary>
    /// This is a non-nullable DateTime, so null cannot be stored through this property.
    /// </summary>
    public DateTime effectiveDate
    {
        get { return GetMember<DateTime>("effectiveDate"); }
        set { SetMember(value, "effectiveDate"); }
    }
}
