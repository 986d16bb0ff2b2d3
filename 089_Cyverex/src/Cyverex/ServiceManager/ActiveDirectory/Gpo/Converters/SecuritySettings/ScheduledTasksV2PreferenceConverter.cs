/*
 * Converts one version 2 scheduled-task preference item, held as a dynamic object tree, into a
 * gpoScheduledTasksV2Preference model, and supplies the XML tag names for the two task setting
 * types. ConvertPreference reads three nodes: the item's Attributes, Task.Settings and the nested
 * Task.Settings.IdleSettings. It serializes each trigger and action to JSON, then fills the
 * model's flags, strings, priority and durations through the inherited Get, ConvertPrefYesNo and
 * ConvertXmlTimeSpan helpers. GetXmlTag maps a setting object's runtime class name to its tag.
 */
using System.Collections;
using System.Dynamic;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// ScheduledTasksV2PreferenceConverter.
/// Implements the <see cref="PreferenceCommonConverterBase" />.
/// </summary>
/// <seealso cref="PreferenceCommonConverterBase" />
internal class ScheduledTasksV2PreferenceConverter : PreferenceCommonConverterBase
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ScheduledTasksV2PreferenceConverter" /> class.
    /// </summary>
    /// <param name="log">The log.</param>
    /// <param name="jsonSerializer">The JSON serializer.</param>
    public ScheduledTasksV2PreferenceConverter(ILog log, IJsonSerializer jsonSerializer) : base(log, jsonSerializer) { }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets the name of the subsection.
    /// </summary>
    /// <value>The name of the subsection.</value>
    public override string SubsectionName => ResPath.PreferencesControlPanel;

    #endregion Properties

    #region Methods

    /// <summary>
    /// Converts the preference.
    /// </summary>
    /// <param name="input">The input.</param>
    /// <param name="context">The context.</param>
    /// <param name="actualProperties">The actual properties.</param>
    /// <param name="attributes">The attributes.</param>
    /// <returns>gpoPreference.</returns>
    protected override gpoPreference ConvertPreference(dynamic input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
    {
        // The runAs and logonType values come from this nested Attributes node, while the model's
        // name comes from the separate attributes argument.
        var properties = actualProperties.Attributes;
        var settings = actualProperties.Task.Settings;
        // The idle duration, wait timeout and the two idle yes/no flags are read from this nested
        // node, not from settings itself.
        dynamic idleSettings = settings.IdleSettings;
        // If Triggers is not enumerable, the cast gives null and triggers stays null rather than
        // an empty array. Entries that are not ExpandoObject are dropped, and each kept trigger
        // becomes its own JSON string.
        var triggers = (actualProperties.Task.Triggers as IEnumerable)?.OfType<ExpandoObject>().Select(a => _jsonSerializer.Serialize(a)).ToArray();
        // Actions follow the same rule as triggers: one JSON string per ExpandoObject entry, or
        // null when Actions is not enumerable.
        var actions = (actualProperties.Task.Actions as IEnumerable)?.OfType<ExpandoObject>().Select(a => _jsonSerializer.Serialize(a)).ToArray();

        // The time limit, idle duration and wait timeout are each read as strings and then passed
        // through ConvertXmlTimeSpan before being stored.
        var pol = new gpoScheduledTasksV2Preference
        {
            name = attributes.name,
            runAs = Get<string>(properties, "runAs"),
            logonType = Get<string>(properties, "logonType"),
            triggers = triggers,
            actions = actions,
            allowStartOnDemand = ConvertPrefYesNo(settings, "AllowStartOnDemand"),
            disallowStartIfOnBatteries = ConvertPrefYesNo(settings, "DisallowStartIfOnBatteries"),
            stopIfGoingOnBatteries = ConvertPrefYesNo(settings, "StopIfGoingOnBatteries"),
            allowHardTerminate = ConvertPrefYesNo(settings, "AllowHardTerminate"),
            startWhenAvailable = ConvertPrefYesNo(settings, "StartWhenAvailable"),
            runOnlyIfNetworkAvailable = ConvertPrefYesNo(settings, "RunOnlyIfNetworkAvailable"),
            wakeToRun = ConvertPrefYesNo(settings, "WakeToRun"),
            enabled = ConvertPrefYesNo(settings, "Enabled"),
            hidden = ConvertPrefYesNo(settings, "Hidden"),
            runOnlyIfIdle = ConvertPrefYesNo(settings, "RunOnlyIfIdle"),
            multipleInstancesPolicy = Get<string>(settings, "MultipleInstancesPolicy"),
            priority = Get<int>(settings, "Priority"),
            executionTimeLimit = ConvertXmlTimeSpan(Get<string>(settings, "ExecutionTimeLimit")),
            duration = ConvertXmlTimeSpan(Get<string>(idleSettings, "Duration")),
            waitTimeout = ConvertXmlTimeSpan(Get<string>(idleSettings, "WaitTimeout")),
            stopOnIdleEnd = ConvertPrefYesNo(idleSettings, "StopOnIdleEnd"),
            restartOnIdle = ConvertPrefYesNo(idleSettings, "RestartOnIdle")
        };
        return pol;
    }

    protected override string GetXmlTag(object value)
    {
        // The value must not be null, since GetType is called on it. For example, a
        // ScheduledTasksV2GPOSetting gives "TaskV2", while any other type yields its own class
        // name unchanged.
        return value.GetType().Name switch
        {
            "ScheduledTasksV2GPOSetting" => "TaskV2",
            "ImmediateTaskV2GPOSetting" => "ImmediateTaskV2",
            _ => value.GetType().Name
        };
    }
    #endregion Methods
}
