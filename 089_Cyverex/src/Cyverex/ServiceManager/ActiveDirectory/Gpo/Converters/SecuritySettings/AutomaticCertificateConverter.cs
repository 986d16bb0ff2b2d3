/*
 * Builds the model for a certificate that is distributed automatically. It is stored as a binary
 * "Blob" value under a per-certificate subkey of the ACRS CTLs policy path.
 * `CertificateConverterBase` fills in the shared certificate fields after this method returns.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class AutomaticCertificateConverter : CertificateConverterBase
{
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\ACRS\CTLs";
    internal const string ValueName = "Blob";

    protected override gpoCertificate ConvertToCertificate(object input, IGpoSettingContext context, X509Certificate2? cert)
    {
        gpoAutomaticCertificate policy = new()
        {
            certificateType = Get<string>(input, "CertificateType", null),
            //Base
            name = Get<string?>(input, "CertificateType", null) ?? cert?.Subject,
            path = string.Join("/", context.Path, ResPath.AutomaticCertificate),
            keyPath = FormatKeyPath(context.GPOScope, KeyPath, cert?.Thumbprint),
            valueName = ValueName,
            regType = regType.Binary
        };

        return policy;
    }
}
