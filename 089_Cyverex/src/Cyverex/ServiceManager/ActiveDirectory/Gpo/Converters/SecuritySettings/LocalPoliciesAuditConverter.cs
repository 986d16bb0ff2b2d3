/*
 * Converts a local audit policy into a gpoAuditPolicy. The success and failure flags are packed
 * into one auditValue bit mask. The display name comes from an audit renderer created by
 * reflection on the first call and then cached.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal class LocalPoliciesAuditConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Built from the first input's assembly and reused for every later input.
    /// </summary>
    private object _renderer = null;
    
    private object GetAuditPolicyRenderer(object input)
    {
        if (_renderer != null) return _renderer;
        var rUtils = new ReflectionUtils(input.GetType().Assembly);
        var ctx = rUtils.GetSettingsContext("Machine");
        _renderer = rUtils.New("Microsoft.GroupPolicy.Reporting.Html.Settings.Windows.Security.Local.Audit.AuditPolicyRenderer", ctx);
        return _renderer;
    }
    
    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var auditFailure = Get<bool>(input, "FailureAttempts");
        var auditSuccess = Get<bool>(input, "SuccessAttempts");

        // Success sets bit 0x01 and failure sets bit 0x02: success alone gives 1, failure alone
        // gives 2, both give 3, and neither gives 0.
        var value = (auditValue)((auditSuccess ? 0x01 : 0x00) | (auditFailure ? 0x02 : 0x00));

        // The renderer's GetCellItem is called with the input and 0U; the result's ToString is
        // used as the name.
        var cellItem = ReflectionUtils.Invoke(GetAuditPolicyRenderer(input), "GetCellItem", input, 0U);

        var policySetting = new gpoAuditPolicy
        {
            name = cellItem.ToString(),
            auditName = Get(input, "Name", default(auditName)),
            auditValue = value,
            path = string.Join('/', context.Path, ResPath.LocalAudit)
        };
        return policySetting;
    }
}
