/*
 * Runs the conversion that every certificate converter shares. The raw "Data" bytes are parsed
 * once into a certificate and its friendly names. The subclass's `ConvertToCertificate` then
 * builds the specific model, using that certificate for names and key paths. Finally this method
 * copies in the raw bytes, issuer fields, expiration date, purposes, friendly names and
 * thumbprint.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal abstract class CertificateConverterBase : GpoSettingConverterBase
{
    protected abstract gpoCertificate ConvertToCertificate(object input, IGpoSettingContext context, X509Certificate2? cert);

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var binaryRaw = Get<byte[]?>(input, "Data", null);

        X509Certificate2? cert;
        string? friendlyNames;
        cert = GetCertificate(binaryRaw, out friendlyNames);

        // The shared fields are assigned after the subclass call. Any value a subclass sets for
        // them is therefore overwritten here.
        var policy = ConvertToCertificate(input, context, cert);
        policy.binary = binaryRaw;
        policy.issuedTo = Get<string?>(input, "IssuedTo", null);
        policy.issuedBy = Get<string?>(input, "IssuedBy", null);
        // A missing expiration date becomes `default(DateTime)`, which is `DateTime.MinValue`.
        policy.expirationDate = Get<DateTime>(input, "ExpirationDate", default);
        policy.certificatePurpose = Get<string[]?>(input, "CertificatePurpose", null);
        policy.friendlyNames = friendlyNames;
        policy.thumbprint = cert?.Thumbprint;

        return policy;
    }
}
