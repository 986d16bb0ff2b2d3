/*
 * Converts one folder entry of a group policy preference, read through dynamic objects, into a
 * gpoFolderPreference by overriding the hooks of PreferenceCommonConverterBase.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Serialization;
    using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
    using log4net;

    internal class FolderPreferenceConverter : PreferenceCommonConverterBase
    {
        #region Constructors

        public FolderPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
            : base(log, jsonSerializer)
        {
        }

        #endregion Constructors

        #region Properties

        public override string SubsectionName => ResPath.PreferencesWindowsSettings;

        #endregion Properties

        #region Methods

        protected override gpoPreference ConvertPreference(
            dynamic input,
            IGpoSettingContext context,
            dynamic actualProperties,
            dynamic attributes)
        {
            // Members of these dynamic objects are bound only at run time, so a misspelled or
            // absent member is not caught at compile time.
            dynamic? properties = actualProperties.Attributes;
            // The name comes from the attributes argument, while path fills both value and
            // targetPath.
            gpoFolderPreference data = new()
            {
                name = attributes.name,
                value = properties.path,
                targetPath = properties.path,
                attributes = ConvertPrefFileAttributes(properties),
            };
            return data;
        }

        /// <summary>
        /// The tag is the same for every value, including null.
        /// </summary>
        protected override string GetXmlTag(dynamic? value) => "Folder";

        #endregion Methods
    }
}
