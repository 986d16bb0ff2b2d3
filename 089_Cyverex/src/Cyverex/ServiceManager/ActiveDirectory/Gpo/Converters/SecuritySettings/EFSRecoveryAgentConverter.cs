/*
 * Supplies the EFS recovery agent fields for CertificateConverterBase. It builds the model's
 * display name and path, plus the registry location of the certificate Blob under the
 * EFS\Certificates key.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Security.Cryptography.X509Certificates;
using Format = Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.Core.gpoString;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class EFSRecoveryAgentConverter : CertificateConverterBase
{
    internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\EFS\Certificates";
    internal const string ValueName = "Blob";

    protected override gpoCertificate ConvertToCertificate(object input, IGpoSettingContext context, X509Certificate2 cert)
    {
        // The name comes from CertificateName and falls back to IssuedTo when that is missing. The
        // key path ends with the certificate thumbprint, which is null when no certificate is
        // given.
        var rst = new gpoEFSRecoveryAgent
        {
            name = Get<string>(input, "CertificateName") ?? Get<string>(input, "IssuedTo"),
            path = string.Join(Format.SlashDelimiter, context.Path, ResPath.EncryptingFileSystem),
            keyPath = FormatKeyPath(context.GPOScope, new[] { KeyPath, cert?.Thumbprint }),
            valueName = ValueName,
            regType = regType.Binary
        };

        return rst;
    }
}
