/*
 * Converts one global folder options preference entry, read as dynamic data, into a typed
 * gpoGlobalFolderOptionsPreference, and maps the runtime type of a setting object to its XML tag
 * name. ConvertPreference and GetXmlTag override members of PreferenceCommonConverterBase.
 * SubsectionName files the converter's output under the control panel preferences subsection.
 * ConvertPreference reads nearly every field as a switch through ConvertPrefSwitch, using the
 * target property's name as the key.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class GlobalFolderOptionsPreferenceConverter : PreferenceCommonConverterBase
{
    public GlobalFolderOptionsPreferenceConverter(ILog log, IJsonSerializer jsonSerializer) : base(log, jsonSerializer)
    {
    }

    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(
        dynamic input,
        IGpoSettingContext context,
        dynamic actualProperties,
        dynamic attributes)
    {
        // The switch values all come from actualProperties.Attributes, while name comes from the
        // separate attributes argument. Both are dynamic, so these member accesses are resolved
        // only at run time and not checked by the compiler.
        var props = actualProperties.Attributes;
        // Each switch field is looked up by nameof its own target property, so renaming a property
        // here also changes the key read from props. The hidden and listViewTyping fields are the
        // exceptions: they are read with Get<string> under literal keys and keep their raw string
        // values instead of going through ConvertPrefSwitch.
        return new gpoGlobalFolderOptionsPreference
        {
            name = attributes.name,
            noNetCrawling = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.noNetCrawling)),
            folderContentsInfoTip = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.folderContentsInfoTip)),
            friendlyTree = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.friendlyTree)),
            webViewBarricade = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.webViewBarricade)),
            fullPathAddress = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.fullPathAddress)),
            fullPath = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.fullPath)),
            disableThumbnailCache = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.disableThumbnailCache)),
            hideFileExt = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.hideFileExt)),
            separateProcess = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.separateProcess)),
            showSuperHidden = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.showSuperHidden)),
            classicViewState = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.classicViewState)),
            persistBrowsers = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.persistBrowsers)),
            showControlPanel = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.showControlPanel)),
            showCompColor = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.showCompColor)),
            showInfoTip = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.showInfoTip)),
            forceGuest = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.forceGuest)),
            hidden = Get<string>(props, "hidden"),
            listViewTyping = Get<string>(props, "listViewTyping"),
            alwaysShowIcons = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.alwaysShowIcons)),
            alwaysShowMenus = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.alwaysShowMenus)),
            displayIconThumb = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.displayIconThumb)),
            displayFileSize = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.displayFileSize)),
            displaySimpleFolders = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.displaySimpleFolders)),
            showDriveLetter = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.showDriveLetter)),
            showPreviewHandlers = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.showPreviewHandlers)),
            useCheckBoxes = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.useCheckBoxes)),
            useSharingWizard = ConvertPrefSwitch(props, nameof(gpoGlobalFolderOptionsPreference.useSharingWizard))
        };
    }

    protected override string GetXmlTag(object value)
    {
        // The tag is chosen from the object's runtime type name, not its declared type. For
        // example, a GlobalFolderOptionsVistaGPOSetting instance yields the tag
        // GlobalFolderOptionsVista by dropping the GPOSetting ending.
        switch (value.GetType().Name)
        {
            // <GlobalFolderOptions>
            case "GlobalFolderOptionsGPOSetting":
                return "GlobalFolderOptions";
            // <GlobalFolderOptionsVista>
            case "GlobalFolderOptionsVistaGPOSetting":
                return "GlobalFolderOptionsVista";
            // Any other type name is returned unchanged as the tag, with no ending removed, so an
            // unrecognized setting type is tagged with its full class name.
            default:
                return value.GetType().Name;
        }
    }
}
