/*
 * Maps a local user preference entry to a gpoLocalUserSetting, taking the user name from the
 * attributes argument and every other field from the Attributes of actualProperties. The base
 * class calls ConvertPreference and GetXmlTag; this class supplies only the user-specific field
 * mapping and the element tag.
 */
using System;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    //see https://technet.microsoft.com/en-us/library/cc731300.aspx

    internal class LocalUserPreferenceConverter : PreferenceCommonConverterBase
    {
        public LocalUserPreferenceConverter(log4net.ILog log, IJsonSerializer jsonSerializer) : base(log, jsonSerializer)
        { }

        /// <summary>
        /// Local user entries are grouped under the control panel preferences subsection.
        /// </summary>
        public override string SubsectionName => ResPath.PreferencesControlPanel;

        protected override gpoPreference ConvertPreference(dynamic input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
        {
            var properties = actualProperties.Attributes;

            var expires = (string)Get<string>(properties, "expires");
            DateTime dt;
            // An empty or unparseable expires value leaves accountExpiration null instead of
            // throwing; DateTime.TryParse reads the text with the current culture, so "03/04/2020"
            // can mean March or April.
            var expiresDate = !string.IsNullOrEmpty(expires) && DateTime.TryParse(expires, out dt) ? dt as DateTime? : null;

            var result = new gpoLocalUserSetting
            {
                name = (string)attributes.name,
                newName = (string)Get<string>(properties, "newName"),
                fullName = (string)Get<string>(properties, "fullName"),
                description = (string)Get<string>(properties, "description"),
                changeAtNextLogon = (preferenceSwitchYesNo?)ConvertPrefYesNo(properties, "changeLogon"),
                noChangePassword = (preferenceSwitchYesNo?)ConvertPrefYesNo(properties, "noChange"),
                passwordNeverExpires = (preferenceSwitchYesNo?)ConvertPrefYesNo(properties, "neverExpires"),
                accountIsDisabled = (preferenceSwitchYesNo?)ConvertPrefYesNo(properties, "acctDisabled"),
                accountExpiration = expiresDate
            };

            return result;
        }

        protected override string GetXmlTag(object value)
        {
            // The value argument is ignored, so every entry gets the same tag.
            return "User";
        }
    }
}
