/*
 * Maps one dynamic group-policy preference item onto a gpoFolderOptionsPreference for the
 * control-panel preferences subsection. The name comes from the attributes argument. The
 * extension, icon, program ID and switch fields come from the Attributes member of
 * actualProperties. Each ExpandoObject in its Actions member is reduced to its own Attributes and
 * serialized as a JSON string.
 */
using System.Collections;
using System.Linq;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class FolderOptionsPreferenceConverter(log4net.ILog log, IJsonSerializer jsonSerializer) : PreferenceCommonConverterBase(log, jsonSerializer)
{
    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(dynamic input, IGpoSettingContext context, dynamic actualProperties, dynamic attributes)
    {
        var appProperties = actualProperties.Attributes;
        // If Actions is null or not enumerable, the as cast gives null, so actions stays null
        // instead of an empty array; elements that are not ExpandoObject are dropped.
        var fileTypes = actualProperties.Actions as IEnumerable;
        var actions = fileTypes?
            .OfType<System.Dynamic.ExpandoObject>()
            .Select(a => _jsonSerializer.Serialize<object>(Get<object>(a, "Attributes", default!), false))
            .ToArray();
        var result = new gpoFolderOptionsPreference
        {
            name = Get<string>(attributes, "name"),
            fileExtension = Get<string>(appProperties, "fileExt"),
            associatedClass = Get<string>(appProperties, "application"),
            iconFilePath = Get<string>(appProperties, "iconPath"),
            iconIndex = Get<string>(appProperties, "iconIndex"),
            appProgID = Get<string>(appProperties, "appProgID"),
            actions = actions,
            browseInSameWindow = ConvertPrefSwitch(appProperties, "sameWindow"),
            alwaysShowExtension = ConvertPrefSwitch(appProperties, "alwaysShow"),
            confirmOpenAfterDownload = ConvertPrefSwitch(appProperties, "confirmOpen"),
            configureClassSettings = ConvertPrefSwitch(appProperties, "configActions")
        };
        return result;
    }

    /// <summary>
    /// The tag is fixed and the value argument is ignored.
    /// </summary>
    protected override string GetXmlTag(object value) => "FileType";
}
