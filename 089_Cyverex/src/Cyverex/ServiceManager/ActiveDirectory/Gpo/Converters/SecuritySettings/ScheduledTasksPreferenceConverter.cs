/*
 * Turns one dynamic scheduled-task preference into a gpoScheduledTasksPreference.
 * ConvertPreference takes the task name from attributes and the other settings from
 * actualProperties.Attributes, and it serializes each trigger to a JSON string. GetXmlTag maps the
 * runtime type name of a setting object to an XML tag name.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using System.Collections;
using System.Dynamic;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    /// <summary>
    /// <see cref="gpoScheduledTasksPreference"/> preference converter.
    /// </summary>
    internal class ScheduledTasksPreferenceConverter : PreferenceCommonConverterBase
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public ScheduledTasksPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
            : base(log, jsonSerializer)
        {
        }

        #endregion Constructor

        #region Implementation of IPreferenceConverter

        /// <inheritdoc/>
        public override string SubsectionName => ResPath.PreferencesControlPanel;

        /// <inheritdoc/>
        protected override gpoPreference ConvertPreference(dynamic input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
        {
            // The task settings sit under the Attributes member of actualProperties, while the
            // name is read from the separate attributes argument.
            var properties = actualProperties.Attributes;
            // When Triggers is not enumerable, the `as` cast yields null, and the triggers field
            // then stays null.
            IEnumerable triggersEnumerable = actualProperties.Triggers as IEnumerable;
            // Only ExpandoObject elements are serialized; any other element is dropped. A list
            // with no ExpandoObject gives an empty array, not null.
            var triggers = triggersEnumerable != null
                ? triggersEnumerable.OfType<ExpandoObject>()
                    .Select(a => _jsonSerializer.Serialize(a, false))
                    .ToArray()
                : null;

            // Timing values such as deadlineMinutes and maxRunTime are copied as strings without
            // parsing. The on/off flags go through ConvertPrefSwitch instead of Get.
            var output = new gpoScheduledTasksPreference
            {
                name = Get<string>(attributes, "name"),
                appName = Get<string>(properties, "appName"),
                args = Get<string>(properties, "args"),
                startIn = Get<string>(properties, "startIn"),
                comment = Get<string>(properties, "comment"),
                enabled = ConvertPrefSwitch(properties, "enabled"),
                deleteWhenDone = ConvertPrefSwitch(properties, "deleteWhenDone"),
                startOnlyIfIdle = ConvertPrefSwitch(properties, "startOnlyIfIdle"),
                stopOnIdleEnd = ConvertPrefSwitch(properties, "stopOnIdleEnd"),
                noStartIfOnBatteries = ConvertPrefSwitch(properties, "noStartIfOnBatteries"),
                stopIfGoingOnBatteries = ConvertPrefSwitch(properties, "stopIfGoingOnBatteries"),
                systemRequired = ConvertPrefSwitch(properties, "systemRequired"),
                triggers = triggers,
                deadlineMinutes = Get<string>(properties, "deadlineMinutes"),
                idleMinutes = Get<string>(properties, "idleMinutes"),
                maxRunTime = Get<string>(properties, "maxRunTime"),
            };

            return output;
        }

        /// <summary>
        /// For example, an ImmediateTaskGPOSetting object gives "ImmediateTask", and any type not
        /// listed falls back to its own class name.
        /// </summary>
        protected override string GetXmlTag(object value) => value.GetType().Name switch
        {
            "ScheduledTasksGPOSetting" => "Task",
            "ImmediateTaskGPOSetting" => "ImmediateTask",
            _ => value.GetType().Name,
        };

        #endregion Implementation of IPreferenceConverter
    }
}
