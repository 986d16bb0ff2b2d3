/*
 * Builds a gpoSecurityRegistry policy setting from an input object that describes registry-key
 * security. The input's SecurityDescriptor member is read dynamically. Its SDDL is stored directly
 * and is also converted, with the setting context, by the inherited ConvertToSD. Path and Mode are
 * read through the base Get helpers, with Mode given default(securityType) as its fallback
 * argument. The result is placed under the context path in the registry branch.
 */
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    /// <summary>
    /// Registry twin of SecurityFileConverter. It differs only in the model type, in registryPath
    /// taking the place of filePath, and in the ResPath segment.
    /// </summary>
    internal class SecurityRegistryConverter
        : SecurityConverterBase
    {
        /// <summary>
        /// Passes the logger, descriptor converter and JSON serializer straight to
        /// SecurityConverterBase and keeps no state of its own.
        /// </summary>
        public SecurityRegistryConverter(
            ILog log,
            ISecurityDescriptorConverter sdConverter,
            IJsonSerializer jsonSerializer)
                : base(log, sdConverter, jsonSerializer)
        {
        }

        /// <inheritdoc/>
        public override gpoPolicySetting ConvertPolicySetting(
            object input,
            IGpoSettingContext context)
        {
            // object holding the members of the SecurityDescriptor property.
            dynamic policyOptions =
                GetObject(input, "SecurityDescriptor");

            // start building Object to return to Caller/Input Function
            var setting =
                new gpoSecurityRegistry
                {
                    registryPath =
                        Get<string?>(
                            input,
                            "Path"),
                    name =
                        Get<string>(
                            input,
                            "Path"),
                    SDDL =
                        policyOptions.SDDL,
                    securityDescriptor =
                        ConvertToSD(
                            policyOptions,
                            context),
                    mode =
                        Get<securityType>(input, "Mode", default),
                    path =
                        String.Join('/', context.Path, ResPath.Registry)
                };

            // registryPath and name both hold the input's Path. For a context path of "A/B", path
            // becomes "A/B/" followed by ResPath.Registry. Because String.Join treats null as
            // empty, a null context path yields a leading "/".
            return setting;
        }
    }
}
