/*
 * Turns one input object describing file-system security into a gpoSecurityFile policy setting.
 * The input's SecurityDescriptor member is read as a dynamic object. Its SDDL is copied as is and
 * is also handed, with the setting context, to the inherited ConvertToSD. Path and Mode come from
 * the input through the base Get helpers. The setting's path places it under the context path, in
 * the file-system branch.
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
    /// Only the target type and the ResPath segment set this converter apart from the registry one,
    /// so the two can be changed together.
    /// </summary>
    internal class SecurityFileConverter
        : SecurityConverterBase
    {
        /// <summary>
        /// All dependencies go unchanged to the base class, which owns logging, descriptor
        /// conversion and serialization.
        /// </summary>
        public SecurityFileConverter(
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
                new gpoSecurityFile
                {
                    filePath =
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
                        String.Join('/', context.Path, ResPath.FileSystem)
                };

            // The input's Path fills both filePath and name. path is built by String.Join, so a
            // context path of "A/B" gives "A/B/" followed by ResPath.FileSystem, and a null
            // context path gives a leading "/".
            return setting;
        }
    }
}
