/*
 * Builds a registry-backed gpoRootCertificate entry for a trusted root certificate, placed under
 * the Root certificates policy key and named after its IssuedTo property.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Security.Cryptography.X509Certificates;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
   internal class RootCertificateConverter : CertificateConverterBase
   {
      internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\Root\Certificates";
      internal const string ValueName = "Blob";

      protected override gpoCertificate ConvertToCertificate(object input, IGpoSettingContext context, X509Certificate2 cert)
      {
         return new gpoRootCertificate
         {
            name = Get<string>(input, "IssuedTo"),
            path = string.Join(@"/", context.Path, ResPath.TrustedRoot),
            keyPath = FormatKeyPath(context.GPOScope, KeyPath, cert?.Thumbprint),
            valueName = ValueName,
            regType = regType.Binary
         };
      }
   }
}
