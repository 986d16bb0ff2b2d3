/*
 * Converts a user rights assignment into a policy setting. Its members come from the base class's
 * array conversion, and its display name is read from a Group Policy reporting renderer. The
 * renderer is created by reflection from the assembly that defines the input's type, using a
 * Machine settings context. It is kept on the instance for reuse.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class UserRightsAssignmentConverter : 
    SecurityConverterBase
{
    /// <summary>
    /// Created on the first conversion and then shared by every later call on this instance,
    /// whatever assembly that call's input comes from.
    /// </summary>
    private dynamic _renderer;

    public UserRightsAssignmentConverter(
        ILog log,
        ISecurityDescriptorConverter sdConverter,
        IJsonSerializer jsonSerializer) : base(log, sdConverter, jsonSerializer)
    {
    }

    public override gpoPolicySetting ConvertPolicySetting(
        dynamic input,
        IGpoSettingContext context)
    {
        dynamic members = ConvertFromArray(
            GetObject(input, "Member"), context);

        // Asks the renderer for this input's cell item with an unsigned zero argument; a null cell
        // leaves the setting's name null.
        var cell = ReflectionUtils.Invoke(
            GetUserRightsPolicyRenderer(input), 
            "GetCellItem", 
            input, 
            0u);

        return new gpoUserRightsAssignmentPolicy
        {
            name = cell?.ToString(),
            userRightsAssignmentType = Get<userRightsAssignmentType>(input, "Name"),
            member = members,
        }
        .With(x => 
        {
            x.path = string.Join('/', 
                context.Path, ResPath.UserRightsAssignment);
        });
    }

    private dynamic GetUserRightsPolicyRenderer(dynamic input)
    {
        if (_renderer is not null)
        {
            return _renderer;
        }

        var reflectionUtils = new ReflectionUtils(
            input.GetType().Assembly);

        var settingsContext = reflectionUtils
            .GetSettingsContext("Machine");

        _renderer = reflectionUtils.New(
            "Microsoft.GroupPolicy.Reporting.Html.Settings.Windows." +
                "Security.Local.UserRights.UserRightsPolicyRenderer",
            settingsContext);

        return _renderer;
    }
}
