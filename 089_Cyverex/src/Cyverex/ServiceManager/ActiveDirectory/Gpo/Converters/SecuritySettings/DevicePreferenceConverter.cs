/*
 * Converts a device preference item, read as dynamic data, into a gpoDevicePreference whose fields
 * copy the item's attributes. It supplies the overrides the shared preference converter base
 * needs: the subsection, the XML tag and the per-item conversion.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using MoreLinq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class DevicePreferenceConverter : PreferenceCommonConverterBase
{
    public DevicePreferenceConverter(ILog log, IJsonSerializer jsonSerializer)
        : base(log, jsonSerializer)
    {
    }

    public override string SubsectionName => ResPath.PreferencesControlPanel;

    protected override gpoPreference ConvertPreference(
        dynamic input,
        IGpoSettingContext context,
        dynamic actualProperties,
        dynamic attributes)
    {
        // All device fields come from actualProperties.Attributes, and member access on it is
        // bound at run time.
        dynamic device = actualProperties.Attributes;

        var entity = new gpoDevicePreference
        {
            name = device.deviceType,
            deviceAction = device.deviceAction,
            deviceType = device.deviceType,
            deviceClass = device.deviceClass,
            deviceTypeID = device.deviceTypeID,
            deviceClassGUID = device.deviceClassGUID
        };

        return entity;
    }

    /// <summary>
    /// Every value gets the same fixed "Device" tag, and the argument is not inspected.
    /// </summary>
    protected override string GetXmlTag(dynamic value) => "Device";
}
