/*
 * Builds a gpoConnectionSecurityPhase1CryptographicSet from an input object that describes a
 * phase-1 cryptographic set of firewall connection security. The setting's name is made from two
 * resource strings read out of the context's resource assembly through ReflectionUtils. Scalar
 * fields are copied, and DoNotSkipDH is set only when its Specified flag is true. The suite list
 * is projected into ConnectionSecurityPhase1CryptographicSuite objects and stored as a JSON string
 * through the injected serializer.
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
    public class FirewallConnectionSecurityCryptoPhase1Converter : GpoSettingConverterBase
    {
        public FirewallConnectionSecurityCryptoPhase1Converter(ILog log, IJsonSerializer jsonSerializer)
        {
            _log = log;
            _jsonSerializer = jsonSerializer;
        }

        protected readonly ILog _log;
        protected readonly IJsonSerializer _jsonSerializer;

        public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
        {
            // A new ReflectionUtils is created on each call over context.ResourseAssembly, so
            // resource lookups follow whatever assembly the context supplies.
            var reflUtils = new ReflectionUtils(context.ResourseAssembly);
            var caption = reflUtils.GetResourceString("Settings.Windows.Security.WindowsFirewall.ConnSecurity.CryptoSet1.Title");

            //  Example name: "Set-1 GUID={00000000-0000-0000-0000-000000000000}" or "DefaultPhase1 CryptoSet"
            //  Where DefaultPhase1 CryptoSet is "Default set" at the moment
            var setName = reflUtils.GetResourceString("Settings.Windows.Security.WindowsFirewall.Set.DefaultSet");

            // In this method the name is always caption + "/" + the default-set string, whatever
            // the input's own name is. Phase 2, by contrast, branches on the property name. The
            // key lifetimes are kept as the raw strings read from "TimeoutMinutes" and
            // "TimeoutSessions".
            var setting = new gpoConnectionSecurityPhase1CryptographicSet
            {
                guid = Get<string>(input, "GUID"),
                version = Get<string>(input, "Version"),
                embedCtxt = Get<string>(input, "EmbedCtxt"),
                description = Get<string>(input, "Description"),

                doNotSkipDH = Get<bool>(input, "DoNotSkipDHSpecified")
                                    ? Get<bool>(input, "DoNotSkipDH")
                                    : null,

                keyLifetimeInMinutes = Get<string>(input, "TimeoutMinutes"),
                keyLifetimeInSessions = Get<string>(input, "TimeoutSessions"),
                phase1CryptoSuites = GetPhase1CryptoSuites(input),

                name = $"{caption}/{setName}",
                path = string.Join("/", context.Path, ResPath.FirewallPoliciesConSec)
            };

            return setting;
        }

        /// <summary>
        /// Each suite maps SkipVersion, KeyExchange and Encryption directly, and the input's "Hash"
        /// member goes to integrity. If "Phase1CryptoSuites" is absent, the null-conditional yields
        /// null, and that null is what gets serialized. The deferred Select runs while the
        /// serializer enumerates it.
        /// </summary>
        private string GetPhase1CryptoSuites(object input)
        {
            var cryptoSuites = Get<IEnumerable<object>>(input, "Phase1CryptoSuites")?
                                    .Select(item => new ConnectionSecurityPhase1CryptographicSuite
                                    {
                                        skipVersion = Get<string>(item, "SkipVersion"),
                                        keyExchange = Get<keyExchangeAlgorithm>(item, "KeyExchange"),
                                        encryption = Get<encryptionAlgorithm>(item, "Encryption"),
                                        integrity = Get<hashAlgorithm>(item, "Hash")
                                    });

            var result = _jsonSerializer.Serialize(cryptoSuites);
            return result;
        }
    }
}
