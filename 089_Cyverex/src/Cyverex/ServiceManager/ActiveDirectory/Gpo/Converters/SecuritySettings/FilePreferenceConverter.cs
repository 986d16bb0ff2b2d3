/*
 * Maps a file preference item, held as dynamic data, onto a gpoFilePreference model in the Windows
 * settings subsection of preferences, by overriding the conversion and tag hooks of
 * PreferenceCommonConverterBase. The path fields and switches come from the nested Attributes of
 * actualProperties, while the name comes from the separate attributes argument.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal class FilePreferenceConverter : PreferenceCommonConverterBase
    {
        public FilePreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
            : base(log, jsonSerializer) { }

        public override string SubsectionName => ResPath.PreferencesWindowsSettings;

        protected override gpoPreference ConvertPreference(object input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
        {
            var properties = actualProperties.Attributes;
            // The value field repeats targetPath, so both fields hold the same string. The file
            // attributes and the suppress switch are computed by base-class helpers, which are
            // given the whole properties object.
            var result     = new gpoFilePreference
            {
                name            = attributes.name,
                value           = properties.targetPath,
                sourcePath      = properties.fromPath,
                targetPath      = properties.targetPath,
                attributes      = ConvertPrefFileAttributes(properties),
                suppressErrors  = ConvertPrefSwitch(properties, "suppress")
            };

            return result;
        }

        /// <summary>
        /// The tag is fixed, and the value argument is not consulted.
        /// </summary>
        protected override string GetXmlTag(dynamic value) { return "File"; }
    }
}
