/*
 * Turns a certificate into a system certificate setting. The setting points at a binary registry
 * value named Blob, under a policy store key chosen by the context's property name and the
 * certificate thumbprint.
 */
using System.Security.Cryptography.X509Certificates;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class SystemCertificateConverter : CertificateConverterBase
{
    internal const string ValueName = "Blob";

    protected override gpoCertificate ConvertToCertificate(
        dynamic input, 
        IGpoSettingContext context,
        X509Certificate2 cert)
    {
        return new gpoSystemCertificate()
        {
            name = Get<string>(input, "IssuedTo"),
            path = context.Path,
            keyPath = FormatKeyPath(
                context.GPOScope,
                KeyPathMap[context.PropertyName],
                cert?.Thumbprint),
            valueName = ValueName,
            regType = regType.Binary
        };
    }

    /// <summary>
    /// Maps each certificate property name to its policy store: intermediate CA, trusted people,
    /// trusted publisher or disallowed.
    /// </summary>
    private static Dictionary<string, string> KeyPathMap = new()
    {
        {
            "IntermediateCACertificate",
            @"Software\Policies\Microsoft\SystemCertificates\CA\Certificates"
        },
        {
            "TrustedPeopleCertificate",
            @"Software\Policies\Microsoft\SystemCertificates\TrustedPeople\Certificates"
        },
        {
            "TrustedPublishersCertificate",
            @"Software\Policies\Microsoft\SystemCertificates\TrustedPublisher\Certificates"
        },
        {
            "UntrustedCertificate",
            @"Software\Policies\Microsoft\SystemCertificates\Disallowed\Certificates"
        },
    };
}
