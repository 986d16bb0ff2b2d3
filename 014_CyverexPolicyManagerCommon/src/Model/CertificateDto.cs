using System;
namespace Cyverex.PolicyManager.Common.Model
{
/// <summary>
/// Represents service data transfer class for transferring certificate
/// between WCF Client and Service.
/// </summary>
public sealed class CertificateDto : SecuredBlobDto
{
    /// <summary>
    /// Represent expiration date of the certificate or null if not applicable.
    /// </summary>
    public DateTime? Expires { get; set; }

    /// <summary>
    /// Gets or sets the value indicating whether certificate is expired.
    /// </summary>
    public bool IsExpired { get; set; }

    /// <summary>
    /// Gets or sets the value indicating whether certificate is
    /// used as a ServerSide certificate.
    /// </summary>
    public bool IsSSCertificate { get; set; }
}
}
