/*
 * Turns a shortcut preference into a gpoShortcutPreference by copying each shortcut attribute
 * across. The base converter supplies the two dynamic inputs and calls ConvertPreference, while
 * this class only chooses the subsection name and the "Shortcut" XML tag. The display name falls
 * back to the shortcut path when none is given.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

/// <summary>
/// Converter for shortcut preferences.
/// </summary>
internal class ShortcutPreferenceConverter : PreferenceCommonConverterBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ShortcutPreferenceConverter"/> class.
    /// </summary>
    /// <param name="log">Logging service.</param>
    /// <param name="jsonSerializer">JSON serializer.</param>
    public ShortcutPreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
        : base(log, jsonSerializer)
    {
    }

    /// <inheritdoc/>
    public override string SubsectionName => ResPath.PreferencesWindowsSettings;

    /// <inheritdoc/>
    protected override gpoPreference ConvertPreference(
        object input,
        IGpoSettingContext context,
        dynamic actualProperties,
        dynamic attributes)
    {
        // Shortcut fields are read from the nested Attributes of actualProperties, while the name
        // comes from the separate attributes argument.
        dynamic? shortcut = actualProperties.Attributes;
        dynamic? name = attributes.name;
        // A null or empty name is replaced by the path, so a shortcut with name "" and
        // shortcutPath "Desktop\App.lnk" is named "Desktop\App.lnk".
        if (string.IsNullOrEmpty(name))
        {
            name = shortcut.shortcutPath;
        }

        // Values are assigned straight from the dynamic object, so any type conversion happens at
        // runtime when each property is set.
        return new gpoShortcutPreference
        {
            name = name,
            shortcutPath = shortcut.shortcutPath,
            targetPath = shortcut.targetPath,
            window = shortcut.window,
            iconPath = shortcut.iconPath,
            iconIndex = shortcut.iconIndex,
            arguments = shortcut.arguments,
            startIn = shortcut.startIn,
            shortcutKey = shortcut.shortcutKey,
            targetType = shortcut.targetType,
            comment = shortcut.comment,
        };
    }

    /// <inheritdoc/>
    protected override string GetXmlTag(object value) => "Shortcut";
}
