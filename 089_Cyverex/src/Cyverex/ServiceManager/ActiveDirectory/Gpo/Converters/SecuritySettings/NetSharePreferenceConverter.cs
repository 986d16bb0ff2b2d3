namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    using log4net;
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Serialization;
    using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

    /// <summary>The NET SHARE preference converter.</summary>
    internal class NetSharePreferenceConverter : PreferenceCommonConverterBase
    {
        /// <summary>Initializes a new instance of the <see cref="NetSharePreferenceConverter"/> class.</summary>
        /// <param name="log">The log.</param>
        /// <param name="jsonSerializer">The json serializer.</param>
        public NetSharePreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
            : base(log, jsonSerializer)
        {
        }

        #region Public Properties

        /// <summary>
        /// Gets the XML Subsection to match Preference XmlTag
        /// </summary>
        /// <value>
        /// The Standard XML name to match the openSetting Xml Subsection tag.
        /// </value>
        public override string SubsectionName
        {
            get
            {
                // Share preferences are matched under the Windows settings subsection.
                return ResPath.PreferencesWindowsSettings;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Converts supported Preference.Xml defined in MS-GPPREF.pdf v31.0 to model
        /// </summary>
        /// <param name="input">Preference Control</param>
        /// <param name="context">The setting context.</param>
        /// <param name="actualProperties">Actual Node  properties being managed by control.</param>
        /// <param name="attributes">The attributes of the preference item.</param>
        /// <returns> consumable policy</returns>
        protected override gpoPreference ConvertPreference(dynamic input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
        {
            // Share settings are read from the properties node's attributes, while the fallback
            // name comes from the item-level attributes passed separately.
            var properties = actualProperties.Attributes;
            var path = Get<string>(properties, "path");
            var policyName = Get<string>(properties, "name");

            // An empty share name falls back to the preference item's own name, so the model gets
            // a name whenever either source has one; if both are empty, the empty value is kept.
            if (string.IsNullOrEmpty(policyName))
            {
                policyName = Get<string>(attributes, "name");
            }

            var preference = new gpoSharePreference
            {
                name = policyName,
                targetPath = path,
                comment = properties.comment,
                userLimit = Get<string>(properties, "userLimit"),
                allowNumberOfusers = Get<string>(properties, "limitUsers"),
                accessBasedEnumeration = Get<preferenceState>(properties, "abe"),
                actionModifiers = ConvertPrefNetShareFlags(properties)
            };

            return preference;
        }

        /// <summary>
        /// Gets the XML element name to map this to in the section
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns>Returns the XML element name for this pref from MS-GPOREG.pdf V31.0</returns>
        protected override string GetXmlTag(dynamic value)
        {
            // The tag is fixed regardless of the value passed in.
            return "NetShare";
        }

        #endregion
    }
}
