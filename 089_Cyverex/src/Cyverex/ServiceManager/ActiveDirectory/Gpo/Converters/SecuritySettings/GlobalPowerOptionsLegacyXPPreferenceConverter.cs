/*
 * Maps one Group Policy preference entry for legacy XP global power options onto a
 * gpoGlobalPowerOptionsLegacyXP model. It reads switches and power actions from the entry's
 * property attributes. The base converter supplies the logger, JSON serializer and helpers, so
 * this class only sets the subsection, the XML tag and the field mapping.
 */
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    using Cyverex.ServiceManager.ActiveDirectory.Contracts;
    using Cyverex.ServiceManager.Provider.Contracts.Serialization;
    using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

    using log4net;

    internal class GlobalPowerOptionsLegacyXPPreferenceConverter : PreferenceCommonConverterBase
    {
        public GlobalPowerOptionsLegacyXPPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
            : base(log, jsonSerializer)
        {
        }

        public override string SubsectionName
        {
            // Places these preferences under the Control Panel preferences subsection.
            get { return ResPath.PreferencesControlPanel; }
        }

        protected override gpoPreference ConvertPreference(
            dynamic input,
            IGpoSettingContext context,
            dynamic actualProperties,
            dynamic attributes)
        {
            // The switch and action values come from the properties node's attributes, while the
            // name comes from the entry's own attributes.
            var prefs = actualProperties.Attributes;

            // The lid, power button and sleep button attributes are each read as a
            // preferencePowerAction value.
            var result = new gpoGlobalPowerOptionsLegacyXP
                             {
                                 name = attributes.name,
                                 promptPasswordWhenComputerResumes
                                     = ConvertPrefSwitch(prefs, "promptPassword"),
                                 hibernation = ConvertPrefSwitch(prefs, "enableHibernation"),
                                 lidCloseAction = Get<preferencePowerAction>(prefs, "closeLid"),
                                 powerButtonAction = Get<preferencePowerAction>(prefs, "pressPowerBtn"),
                                 sleepButtonAction = Get<preferencePowerAction>(prefs, "pressSleepBtn")
                             };

            return result;
        }

        protected override string GetXmlTag(object value)
        {
            // Returns the same tag for every value and ignores the argument.
            return "GlobalPowerOptions";
        }
    }
}
