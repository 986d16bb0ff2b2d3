/*
 * Supplies the certificate trust list fields for CertificateConverterBase. It fills in the name,
 * effective date and display path, and points the model at the registry Blob value under the
 * Trust\CTLs key.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Security.Cryptography.X509Certificates;
using Format = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.Core.gpoString;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class CertificateTrustListConverter : CertificateConverterBase
{
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\Trust\CTLs";
    internal const string ValueName = "Blob";

    /// <summary>
    /// The certificate argument can be null. In that case the thumbprint segment passed to
    /// FormatKeyPath is null.
    /// </summary>
    protected override gpoCertificate ConvertToCertificate(object input, IGpoSettingContext context, X509Certificate2 cert)
    {
        gpoCertificateTrustList rst = new gpoCertificateTrustList()
        {
            name = Get<string>(input, "Name"),
            effectiveDate = Get<DateTime>(input, "EffectiveDate"),
            path = string.Join(Format.SlashDelimiter, context.Path, ResPath.EnterpriseTrust)
        };

        // The key path combines the CTLs key with the certificate thumbprint, which gives one
        // subkey per trusted certificate.
        rst.keyPath = FormatKeyPath(context.GPOScope, new[] { KeyPath, cert?.Thumbprint });
        rst.valueName = ValueName;
        // The certificate is stored as a binary Blob value, the same layout the EFS recovery agent
        // converter uses.
        rst.regType = regType.Binary;

        return rst;
    }
}
