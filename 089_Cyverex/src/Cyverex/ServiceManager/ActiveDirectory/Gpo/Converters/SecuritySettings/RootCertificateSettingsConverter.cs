/*
 * Reads three certificate path validation switches from the input and emits them twice: as policy
 * states, and as a single Flags number under the ProtectedRoots policy key.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
   internal class RootCertificateSettingsConverter : GpoSettingConverterBase
   {
      internal const string KeyPath = @"Software\Policies\Microsoft\SystemCertificates\Root\ProtectedRoots";
      internal const string ValueName = "Flags";

      public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
      {
         var allowNewCAs = Get(input, "AllowNewCAs", false);
         var thirdPartyCAs = Get(input, "TrustThirdPartyCAs", false);
         var enforceUPN = Get(input, "RequireUPNNamingConstraints", false);
         // Bits 1 and 8 are set when the matching option is off, and bit 16 when UPN constraints
         // are on. With all three false (the default passed to Get) the value is 1|8 = 9; with all
         // three true it is 16.
         var flags = (allowNewCAs ? 0 : 1) | (thirdPartyCAs ? 0 : 8) | (enforceUPN ? 16 : 0);

         return new gpoRootCertificateSettings
         {
            allowNewCAs = ConvertToPolicyState(allowNewCAs),
            trustThirdPartyCAs = ConvertToPolicyState(thirdPartyCAs),
            requireUPNNamingConstraints = ConvertToPolicyState(enforceUPN),
            registrySettings = new[] { MakeRegistrySetting(KeyPath, ValueName, flags, regType.Number, context.GPOScope) },
            name = ResPath.Properties,
            path = string.Join(@"/", context.Path, ResPath.CertificatePathValidationSettingsStores)
         };
      }

   }
}
