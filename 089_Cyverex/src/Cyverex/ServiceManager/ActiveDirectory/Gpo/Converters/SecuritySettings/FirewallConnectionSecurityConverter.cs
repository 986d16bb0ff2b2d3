/*
 * Turns an input object that describes a firewall connection-security authentication set into a
 * gpoConnectionSecurityAuthenticationSet. ConvertPolicySetting copies the scalar fields and stores
 * the authentication suites as one JSON string built by GetAuthSuites. The display name comes from
 * the context's property name through GetName, with the input's own Name as the fallback.
 * GetAuthSuites turns each raw method value into a readable label through GetAuthMethod, which
 * looks it up in the shared static s_AuthMethod table.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    public class FirewallConnectionSecurityConverter : GpoSettingConverterBase
    {
        public FirewallConnectionSecurityConverter(ILog log, IJsonSerializer jsonSerializer)
        {
            _log = log;
            _jsonSerializer = jsonSerializer;
        }

        protected readonly ILog _log;
        protected readonly IJsonSerializer _jsonSerializer;

        /// <summary>
        /// If GetName knows context.PropertyName, that label wins, so
        /// "DefaultPhase1AuthenticationSet" gives "First Authentication/Default set". For any other
        /// property name GetName returns null, and the input's "Name" value is used instead. The
        /// path is context.Path followed by ResPath.FirewallPoliciesConSec, joined with "/".
        /// </summary>
        public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
        {
            var setting = new gpoConnectionSecurityAuthenticationSet
            {
                guid = Get<string>(input, "GUID"),
                version = Get<string>(input, "Version"),
                embedCtxt = Get<string>(input, "EmbedCtxt"),
                authenticationSuites = GetAuthSuites(input),

                // Helpful name for "DefaultPhase1AuthenticationSet" and "DefaultPhase2AuthenticationSet"
                name = GetName(context.PropertyName) ?? Get<string>(input, "Name"),
                path = string.Join("/", context.Path, ResPath.FirewallPoliciesConSec)
            };

            return setting;
        }

        private string GetAuthSuites(object input)
        {
            // Each suite becomes an anonymous object. Each of the three nullable flags is read
            // only when its matching "...Specified" member is true and is null otherwise. Method
            // is fetched as object and turned into text with ToString before the lookup. If the
            // input has no suite list, the null-conditional leaves authSuites null, and that null
            // is handed to the serializer.
            var authSuites = Get<IEnumerable<object>>(input, "AuthenticationSuites")?.Select(item => new
                            {
                                SkipVersion = Get<string>(item, "SkipVersion"),
                                Method = GetAuthMethod(Get<object>(item, "Method")?.ToString()),
                                CAName = Get<string>(item, "CAName"),
                                SHKey = Get<string>(item, "SHKey"),
                                CertAccountMapping = Get<bool>(item, "CertAccountMappingSpecified")
                                                            ? Get<bool?>(item, "CertAccountMapping")
                                                            : null,
                                ExcludeCAName = Get<bool>(item, "ExcludeCANameSpecified")
                                                            ? Get<bool?>(item, "ExcludeCAName")
                                                            : null,
                                HealthCert = Get<bool>(item, "HealthCertSpecified")
                                                            ? Get<bool?>(item, "HealthCert")
                                                            : null
                            });

            // Select is deferred, so the projection above runs only when the serializer enumerates
            // the sequence.
            var result = _jsonSerializer.Serialize(authSuites);
            return result;
        }

        /// <summary>
        /// The switch matches exact, case-sensitive property names, and every unlisted name returns
        /// null so the caller falls back to the input's Name. For example,
        /// "Phase2AuthenticationSets" gives "Second Authentication".
        /// </summary>
        private static string GetName(string propName)
        {
            switch (propName)
            {
                case "DefaultPhase1AuthenticationSet":
                    return "First Authentication/Default set";
                case "DefaultPhase2AuthenticationSet":
                    return "Second Authentication/Default set";
                case "Phase1AuthenticationSets":
                    return "First Authentication";
                case "Phase2AuthenticationSets":
                    return "Second Authentication";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null name and a name missing from s_AuthMethod both produce "Unknown". For example,
        /// "MachineKerb" gives "Computer Kerberos", while "machinekerb" gives "Unknown" because the
        /// dictionary uses the default case-sensitive string comparer.
        /// </summary>
        private static string GetAuthMethod(string name)
        {
            if (name == null || !s_AuthMethod.TryGetValue(name, out var value))
            {
                return "Unknown";
            }

            return value;
        }

        /// <summary>
        /// The keys are raw method names as they appear in the input, and the values are the labels
        /// written to JSON. The table is static, so every converter instance shares it, and this
        /// code only reads it through TryGetValue.
        /// </summary>
        private static Dictionary<string, string> s_AuthMethod = new()
        {
            { "Anonymous", "Anonymous" },
            { "MachineKerb", "Computer Kerberos" },
            { "MachineCert", "Computer certificate" },
            { "MachineSHKey", "Computer preshared key" },
            { "MachineNTLM", "Computer NTLM" },
            { "UserCert", "User certificate" },
            { "UserKerb", "User Kerberos" },
            { "UserNTLM", "User NTLM" },
            { "Unknown", "Unknown" }
        };
    }
}
