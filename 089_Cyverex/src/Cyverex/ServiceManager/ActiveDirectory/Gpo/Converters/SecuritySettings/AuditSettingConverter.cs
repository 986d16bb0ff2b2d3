/*
 * Converts an advanced-audit subcategory setting into a gpoAuditSetting. The subcategory GUID
 * string is parsed and, if it is valid, looked up in an audit data model to get a display name.
 * That name extends the path below the advanced-audit node. The data model is loaded lazily on
 * first use, once for each converter instance.
 */
using System;
using System.Security;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using MsGpo.AuditPolicy.SnapIn;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

using Policy = MsGpo.AuditPolicy.SnapIn.Policy;

internal class AuditSettingConverter : GpoSettingConverterBase
{
    /// <summary>
    /// Lazy&lt;T&gt; with the default thread-safety mode runs the load only once, even when several
    /// threads convert at the same time.
    /// </summary>
    private readonly Lazy<Policy> advPolAuditDataModel =
        new Lazy<Policy>(() =>
        {
            var dataModel = new Policy();
            dataModel.LoadDataModel(@"Software\Microsoft\Windows NT\CurrentVersion\Audit\SystemPolicy");
            return dataModel;
        });

    public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
    {
        var rawSubcategoryGuid = Get<string>(input, "SubcategoryGuid");
        // A missing or malformed GUID skips the lookup and gives a null name.
        var subcategoryName = Guid.TryParse(rawSubcategoryGuid, out var subcategoryGuid) ? 
            advPolAuditDataModel.Value.LookupCategoryDisplayName(subcategoryGuid) : null;

        var path = string.Join(@"/", context.Path, ResPath.AdvancedAudit);
        // A null or empty display name leaves the path ending at the advanced-audit node.
        if (!string.IsNullOrEmpty(subcategoryName)) path = string.Join("/", path, subcategoryName);

        var settingValue = Get(input, "SettingValue", default(auditSettingValue));
        
        // The name comes from the input's SubcategoryName, not from the display name looked up
        // above.
        var policySetting = new gpoAuditSetting
        {
            name = Get<string>(input, "SubcategoryName"),
            subcategoryGuid = Get<string>(input, "SubcategoryGuid"),
            settingValue = settingValue,
            path = path
        };
        return policySetting;
    }
}
