/*
 * Maps an environment-variable preference item, held as dynamic data, onto a
 * gpoEnvironmentPreference model in the Windows settings subsection of preferences, by overriding
 * the conversion and tag hooks of PreferenceCommonConverterBase.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal class EnvironmentVariablesPreferenceConverter : PreferenceCommonConverterBase
    {
        public EnvironmentVariablesPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
            : base(log, jsonSerializer) { }

        public override string SubsectionName => ResPath.PreferencesWindowsSettings;

        protected override gpoPreference ConvertPreference(object input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
        {
            // Name and value are read from the nested Attributes member of actualProperties, not
            // from the attributes parameter, which goes unused here; both lookups are bound at run
            // time through dynamic.
            var properties = actualProperties.Attributes;
            var result     = new gpoEnvironmentPreference
            {
                name  = properties.name,
                value = properties.value
            };

            return result;
        }

        /// <summary>
        /// The tag is the same for every item; the value argument is ignored.
        /// </summary>
        protected override string GetXmlTag(dynamic value) { return "EnvironmentVariable"; }
    }
}
