/*
 * Holds an audit setting, identified by a subcategory GUID kept as a plain string, together with
 * its value, under object type microsoft.ad.gpoAuditSetting.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

public class gpoAuditSetting : gpoPolicySetting
{
    public gpoAuditSetting() : base()
    {
        this.SetObjectType("microsoft.ad.gpoAuditSetting");
    }

    /// <summary>
    /// It is kept as a string, not a Guid, so no format check happens here.
    /// </summary>
    public string subcategoryGuid
    {
        get { return GetMember<string>("subcategoryGuid"); }
        set { SetMember(value, "subcategoryGuid"); }
    }

    public auditSettingValue settingValue
    {
        get { return GetMember<auditSettingValue>("settingValue"); }
        set { SetMember(value, "settingValue"); }
    }
}
