/*
 * Builds a gpoConnectionSecurityPhase2CryptographicSet from an input object that describes a
 * phase-2 cryptographic set of firewall connection security. The name depends on the context's
 * property name. Default sets get a caption/default-set label from resource strings, and other
 * sets get the input's own Name and GUID. Scalar fields are copied, and perfect forward secrecy is
 * filled only when its Specified flag is true. The suite list is projected into
 * ConnectionSecurityPhase2CryptographicSuite objects and stored as JSON through the injected
 * serializer.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    public class FirewallConnectionSecurityCryptoPhase2Converter : GpoSettingConverterBase
    {
        public FirewallConnectionSecurityCryptoPhase2Converter(ILog log, IJsonSerializer jsonSerializer)
        {
            _log = log;
            _jsonSerializer = jsonSerializer;
        }

        protected readonly ILog _log;
        protected readonly IJsonSerializer _jsonSerializer;

        public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
        {
            var reflUtils = new ReflectionUtils(context.ResourseAssembly);
            var caption = reflUtils.GetResourceString("Settings.Windows.Security.WindowsFirewall.ConnSecurity.CryptoSet2.Title");

            // Example name: "Set-2 GUID={00000000-0000-0000-0000-000000000000}" or "DefaultPhase2 CryptoSet"
            // Where DefaultPhase2 CryptoSet is "Default set" at the moment
            var setName = reflUtils.GetResourceString("Settings.Windows.Security.WindowsFirewall.Set.DefaultSet");
            // context.PropertyName must not be null here, because StartsWith is called on it
            // directly. A property name beginning with "Default" (case-sensitive) gives caption +
            // "/" + the default-set string. Any other name gives the input's Name and GUID
            // separated by a space, so Name "X" with GUID "G" becomes "X G".
            setName = context.PropertyName.StartsWith("Default")
                              ? $"{caption}/{setName}"
                              : $"{Get<string>(input, "Name")} {Get<string>(input, "GUID")}";

            // perfectForwardSecrecy stays null unless "PFSSpecified" is true, so an unset value is
            // kept apart from an explicit one.
            var setting = new gpoConnectionSecurityPhase2CryptographicSet
            {
                guid = Get<string>(input, "GUID"),
                version = Get<string>(input, "Version"),
                embedCtxt = Get<string>(input, "EmbedCtxt"),
                description = Get<string>(input, "Description"),
                perfectForwardSecrecy = Get<bool>(input, "PFSSpecified")
                                    ? Get<perfectForwardSecrecy?>(input, "PFS")
                                    : null,

                phase2CryptoSuites = GetPhase2CryptoSuites(input),

                name = setName,
                path = string.Join("/", context.Path, ResPath.FirewallPoliciesConSec)
            };

            return setting;
        }

        private string GetPhase2CryptoSuites(object input)
        {
            // "AHHash" maps to AHIntegrity and "ESPHash" to ESPIntegrity. Both timeouts are kept
            // as raw strings. A missing "Phase2CryptoSuites" list leaves cryptoSuites null, and
            // that null is passed to the serializer.
            var cryptoSuites = Get<IEnumerable<object>>(input, "Phase2CryptoSuites")?
                                    .Select(item => new ConnectionSecurityPhase2CryptographicSuite
                                    {
                                        skipVersion = Get<string>(item, "SkipVersion"),
                                        protocol = Get<protocol>(item, "Protocol"),
                                        encryption = Get<encryptionAlgorithm>(item, "Encryption"),
                                        AHIntegrity = Get<AHHashAlgorithm>(item, "AHHash"),
                                        ESPIntegrity = Get<ESPHashAlgorithm>(item, "ESPHash"),
                                        keyLifetimeInMinutes = Get<string>(item, "TimeoutMinutes"),
                                        KeyLifetimeInKiloBytes = Get<string>(item, "TimeoutKBytes"),
                                    });

            var result = _jsonSerializer.Serialize(cryptoSuites);
            return result;
        }
    }
}
