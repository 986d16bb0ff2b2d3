/*
 * Lookup tables for the restore service. The first table maps each preference model type to the
 * extension id string that names the XML file holding it. Several types share one id, so they are
 * restored into the same file. The second table maps each extension id to the clsid attribute and
 * root element name used when that file has to be created from nothing. Every id that appears as a
 * value in the first table is also a key in the second, which the create path relies on.
 */
using System;
using System.Collections.Generic;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Contracts;

using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal partial class GpoPreferencesRestoreService : IGpoPreferencesRestoreService
    {
        /// <summary>
        /// Keys are exact runtime types, not base types. GetSupportedTypes returns these keys, and
        /// IsSupportedRestore builds "microsoft.ad." + type name from them. Values are compared
        /// with == elsewhere, so they must be spelled exactly as the ExtensionTags keys, including
        /// letter case. A type missing here is silently ignored by the restore. For example,
        /// gpoScheduledTasksPreference and gpoScheduledTasksV2Preference both resolve to the same
        /// id, so both kinds are edited in one scheduled tasks file.
        /// </summary>
        private static Dictionary<Type, string> PreferenceExtensionFiles = new Dictionary<Type, string>()
        {
            {typeof(gpoStartMenuSetting),"{E4F48E54-F38D-4884-BFB9-D4D2E5729C18}"},//  Start Menu
            {typeof(gpoShortcutPreference),"{C418DD9D-0D14-4efb-8FBF-CFE535C8FAC7}"},//  Shortcut
            {typeof(gpoEnvironmentPreference),"{0E28E245-9368-4853-AD84-6DA3BA35BB75}"},//  Environment Variable
            {typeof(gpoFolderPreference),"{6232C319-91AC-4931-9385-E70C2B099F0E}"},//   Folder
            {typeof(gpoFilePreference),"{7150F9BF-48AD-4da4-A49C-29EF4A8369BA}"},//   File
            {typeof(gpoGlobalPowerOptionPreference),"{E62688F0-25FD-4c90-BFF5-F508B9D2E31F}"},//  Power Options Preferences
            {typeof(gpoGlobalPowerOptionsLegacyXP),"{E62688F0-25FD-4c90-BFF5-F508B9D2E31F}"},//  Power Options Preferences
            {typeof(gpoPowerSchemeLegacyXP),"{E62688F0-25FD-4c90-BFF5-F508B9D2E31F}"},//  Power Options Preferences
            {typeof(gpoDriveMapPreference),"{5794DAFD-BE60-433f-88A2-1A31939AC01F}"},//  Drive maps
            {typeof(gpoDataSourcePreference),"{728EE579-943C-4519-9EF7-AB56765798ED}"},//  Data Sources
            {typeof(gpoIniFilePreference),"{74EE6C03-5363-4554-B161-627540339CAB}"},//  INI Files
            {typeof(gpoDevicePreference),"{1A6364EB-776B-4120-ADE1-B63A406A76B5}"},//  Devices
            {typeof(gpoServicesPreference),"{91FBB303-0CD5-4055-BF42-E512A681B325}"},//  Services
            {typeof(gpoSharePreference),"{6A4C88C6-C502-4f74-8F60-2CB23EDC24E2}"},//  Shares
            {typeof(gpoScheduledTasksPreference),"{AADCED64-746C-4633-A97C-D61349046527}"},//  Scheduled Task
            {typeof(gpoScheduledTasksV2Preference),"{AADCED64-746C-4633-A97C-D61349046527}"},//  Scheduled Task
            {typeof(gpoPrinterPreference),"{BC75B1ED-5833-4858-9BB8-CBF0B166DF9D}"},//  Printers
            {typeof(gpoFolderOptionsPreference),"{A3F3E39B-5D83-4940-B954-28315B82F0A8}"},//  Folder Options
            {typeof(gpoGlobalFolderOptionsPreference),"{A3F3E39B-5D83-4940-B954-28315B82F0A8}"},//  Folder Options
            {typeof(gpoOpenWithPreference),"{A3F3E39B-5D83-4940-B954-28315B82F0A8}"},//  Folder Options
            {typeof(gpoNetworkOptionsPreference),"{3A0DBA37-F8B2-4356-83DE-3E90BD5C261F}"},//  Network Options
            {typeof(gpoLocalUserSetting),"{17D89FEC-5C44-4972-B12D-241CAEF74509}"},//  Local users and groups
            {typeof(gpoLocalGroupSetting),"{17D89FEC-5C44-4972-B12D-241CAEF74509}"},//  Local users and groups
            {typeof(gpoRegionalOptionsPreference),"{E5094040-C46C-4115-B030-04FB2E545B00}"},//  Regional Options
            {typeof(gpoRegistryPreference),"{B087BE9D-ED37-454f-AF9C-04291E351182}"},//   Registry
            {typeof(gpoIEPreference),"{E47248BA-94CC-49c4-BBB5-9EB7F05183D0}"}//  Internet Setting

        };
        /// <summary>
        /// The values are anonymous objects read through dynamic, so a misspelled clsid or rootNode
        /// property is only caught at run time. rootNode becomes the element name of a newly
        /// created file. clsid is set as that root element's clsid attribute. An entry is read only
        /// when the source XML file does not exist yet.
        /// </summary>
        private static Dictionary<string, dynamic> ExtensionTags = new Dictionary<string, dynamic>()
        {
            {"{728EE579-943C-4519-9EF7-AB56765798ED}",new {clsid="{380F820F-F21B-41ac-A3CC-24D4F80F067B}",rootNode="DataSources" } },
            {"{1A6364EB-776B-4120-ADE1-B63A406A76B5}",new {clsid="{4DD26924-3F32-47aa-BF33-36D51BD1E54E}",rootNode="Devices" } },
            {"{5794DAFD-BE60-433f-88A2-1A31939AC01F}",new {clsid="{8FDDCC1A-0C3C-43cd-A6B4-71A6DF20DA8C}",rootNode="Drives" } },
            {"{0E28E245-9368-4853-AD84-6DA3BA35BB75}",new {clsid="{BF141A63-327B-438a-B9BF-2C188F13B7AD}",rootNode="EnvironmentVariables" } },
            {"{7150F9BF-48AD-4da4-A49C-29EF4A8369BA}",new {clsid="{215B2E53-57CE-475c-80FE-9EEC14635851}",rootNode="Files" } },
            {"{A3F3E39B-5D83-4940-B954-28315B82F0A8}",new {clsid="{8AB5F5D7-F676-48ab-A94E-1186E120EFDC}",rootNode="FolderOptions" } },
            {"{6232C319-91AC-4931-9385-E70C2B099F0E}",new {clsid="{77CC39E7-3D16-4f8f-AF86-EC0BBEE2C861}",rootNode="Folders" } },
            {"{74EE6C03-5363-4554-B161-627540339CAB}",new {clsid="{694C651A-08F2-47fa-A427-34C4F62BA207}",rootNode="IniFiles" } },
            {"{E47248BA-94CC-49c4-BBB5-9EB7F05183D0}",new {clsid="{B611EB48-F531-42cd-A1F6-5E0D015377BA}",rootNode="InternetSettings" } },
            {"{17D89FEC-5C44-4972-B12D-241CAEF74509}",new {clsid="{3125E937-EB16-4b4c-9934-544FC6D24D26}",rootNode="Groups" } },
            {"{3A0DBA37-F8B2-4356-83DE-3E90BD5C261F}",new {clsid="{09686AD1-5D80-48ee-A940-690A6DF02A90}",rootNode="NetworkOptions" } },
            {"{6A4C88C6-C502-4f74-8F60-2CB23EDC24E2}",new {clsid="{520870D8-A6E7-47e8-A8D8-E6A4E76EAEC2}",rootNode="NetworkShareSettings" } },
            {"{E62688F0-25FD-4c90-BFF5-F508B9D2E31F}",new {clsid="{7B0F9381-C3B8-4525-8167-87349B671D94}",rootNode="PowerOptions" } },
            {"{BC75B1ED-5833-4858-9BB8-CBF0B166DF9D}",new {clsid="{1F577D12-3D1B-471e-A1B7-060317597B9C}",rootNode="Printers" } },
            {"{E5094040-C46C-4115-B030-04FB2E545B00}",new {clsid="{BDBA23C2-DE02-434e-8D89-13E53CB6710B}",rootNode="Regional" } },
            {"{B087BE9D-ED37-454f-AF9C-04291E351182}",new {clsid="{A3CCFC41-DFDB-43a5-8D26-0FE8B954DA51}",rootNode="RegistrySettings" } },
            {"{AADCED64-746C-4633-A97C-D61349046527}",new {clsid="{CC63F200-7309-4ba0-B154-A71CD118DBCC}",rootNode="ScheduledTasks" } },
            {"{91FBB303-0CD5-4055-BF42-E512A681B325}",new {clsid="{2CFB484A-4E96-4b5d-A0B6-093D2F91E6AE}",rootNode="NTServices" } },
            {"{C418DD9D-0D14-4efb-8FBF-CFE535C8FAC7}",new {clsid="{872ECB34-B2EC-401b-A585-D32574AA90EE}",rootNode="Shortcuts" } },
            {"{E4F48E54-F38D-4884-BFB9-D4D2E5729C18}",new {clsid="{4C4059E4-2F6E-4630-9CB8-5D9A89252C3B}",rootNode="StartMenuTaskbar" } }
        };
    }
}
