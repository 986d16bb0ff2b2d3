/*
 * Turns an account-policy object, read by reflection, into a gpoAccountPolicy. A renderer built
 * from the input's own assembly supplies the display name. That renderer is cached in a field on
 * the first call. Name, type and value come from the input's properties. The path adds a resource
 * segment chosen by the policy type. A boolean value becomes an enabled or disabled state, and an
 * unsigned value becomes a number.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using Cyverex.ServiceManager.Schema.Contracts;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class AccountPolicyConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Null until the first conversion, then holds the renderer for the rest of this converter's
    /// life.
    /// </summary>
    private object _renderer = null;
    
    private object GetAccountPolicyRenderer(object input)
    {
        // Later calls return the renderer built from the first input's assembly and ignore their
        // own input.
        if (_renderer != null) return _renderer;
        var rUtils = new ReflectionUtils(input.GetType().Assembly);
        var ctx = rUtils.GetSettingsContext("Machine");
        _renderer = rUtils.New("Microsoft.GroupPolicy.Reporting.Html.Settings.Windows.Security.Account.AccountPolicyRenderer", ctx);
        return _renderer;
    }

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        // The input and 0u are passed to the renderer's GetCellItem, and the result's ToString
        // becomes the display name.
        var cellItem = ReflectionUtils.Invoke(GetAccountPolicyRenderer(input), "GetCellItem", input, 0u);
        var valueItem = Get<object>(input, "Item");
        var nameEnum = Get(input, "Type", default(accountPolicyType));
        
        var policySetting = new gpoAccountPolicy
        {
            name = cellItem.ToString(),
            accountPolicyName = Get(input, "Name", default(accountPolicyName)),
            type = Get(input, "Type", default(accountPolicyType)),
            path = string.Join('/', context.Path, ResPath.Get("Account", nameEnum))
        };

        // Any other value type leaves both state and number unset.
        if (valueItem is bool state)
        {
            policySetting.state = (state ? policyState.Enabled : policyState.Disabled);
        }
        else if (valueItem is uint number)
        {
            // In an unchecked context, a value above int.MaxValue wraps to a negative int.
            policySetting.number = (int)number;
        }

        return policySetting;
    }
}
