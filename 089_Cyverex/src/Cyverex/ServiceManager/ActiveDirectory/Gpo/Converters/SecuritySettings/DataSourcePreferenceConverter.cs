/*
 * Maps a data source preference from the control panel preferences into a gpoDataSourcePreference,
 * using the logger and JSON serializer handed to the shared base class.
 */
using log4net;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal class DataSourcePreferenceConverter : PreferenceCommonConverterBase
    {
        public DataSourcePreferenceConverter(ILog log, IJsonSerializer jsonSerializer) : base(log, jsonSerializer)
        {
        }

        /// <summary>
        /// Files this converter under the control panel preferences subsection.
        /// </summary>
        public override string SubsectionName => ResPath.PreferencesControlPanel;

        protected override gpoPreference ConvertPreference(
            object input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
        {
            // These fields are bound dynamically, so their names are checked only at run time; the
            // DSN fills both name and dataSourceName.
            var props = actualProperties.Attributes;
            return new gpoDataSourcePreference
            {
                name = props.dsn,
                dataSourceName = props.dsn,
                driver = props.driver,
                description = props.description,
                username = props.username,
                cpassword = props.cpassword,
                attributes = _jsonSerializer.Serialize(actualProperties.DSNAttributes)
            };
        }

        /// <summary>
        /// The value is ignored, so every item gets the "DataSource" tag.
        /// </summary>
        protected override string GetXmlTag(object value) => "DataSource";
    }
}
