/*
 * Builds a display object from a dynamically typed OneX settings node, keyed by localized labels
 * from utils.GetResourceString. Optional values are added only when their Specified flag is set or
 * they are non-null, and switches and modes are turned into text by helper methods. SingleSignOn
 * fields are read only when that node exists. The first EAP config element is converted by
 * ConvertOneXEapInfo.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Microsoft.OData.Edm;

using Newtonsoft.Json;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class WLanPolicyConverter : GpoSettingConverterBase
    {
        private ExpandoObject ConvertOneXInfo(dynamic oneX)
        {
            ExpandoObject result = new ExpandoObject();
            // Adding through the IDictionary view lets the runtime resource strings serve as
            // property names. Add throws if two labels resolve to the same text.
            IDictionary<string, object> props = result;
            if (oneX.CacheUserDataSpecified)
                props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.cacheUserData"), ConvertToSwitch(oneX, "CacheUserData"));
            if (oneX.AuthModeSpecified)
                props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.authMode"), MapAuthModeString(oneX.AuthMode));
            if (oneX.SupplicantModeSpecified)
                props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.supplicantMode"), MapSupplicantModeString(oneX.SupplicantMode));
            if (oneX.MaxAuthFailures != null)
                props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.maxAuthFailures"), oneX.MaxAuthFailures.ToString());
            // MaxStart, HeldPeriod, StartPeriod and AuthPeriod have no presence check, so they are
            // added even when null and keep their raw values instead of strings.
            props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.maxStart"), oneX.MaxStart);
            props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.heldPeriod"), oneX.HeldPeriod);
            props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.startPeriod"), oneX.StartPeriod);
            props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.authPeriod"), oneX.AuthPeriod);
            if (oneX.SingleSignOn != null)
            {
                // SsoType is added whenever SingleSignOn is present. The remaining single sign-on
                // values each depend on their own Specified flag.
                props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.SsoType"), oneX.SingleSignOn.SsoType.ToString());
                if (oneX.SingleSignOn.MaxDelaySpecified)
                    props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.MaxDelay"), oneX.SingleSignOn.MaxDelay.ToString());
                if (oneX.SingleSignOn.UserBasedVirtualLanSpecified)
                    props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.UserBasedVirtualLan"), ConvertToSwitch(oneX.SingleSignOn, "UserBasedVirtualLan"));
                if (oneX.SingleSignOn.AllowAdditionalDialogsSpecified)
                    props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.AllowAdditionalDialogs"), ConvertToSwitch(oneX.SingleSignOn, "AllowAdditionalDialogs"));
                if (oneX.SingleSignOn.MaxDelayWithAdditionalDialogsSpecified)
                    props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.OneX.MaxDelayWithAdditionalDialogs"), oneX.SingleSignOn.MaxDelayWithAdditionalDialogs.ToString());
            }
            // Only the first element of EapConfig.Any is read. A null EapConfig or a null first
            // element leaves out the EAP entry.
            object eapConfig = (oneX.EapConfig != null && oneX.EapConfig.Any[0] != null) ? oneX.EapConfig.Any[0] : null;
            if (eapConfig != null)
                props.Add(utils.GetResourceString("Settings.Windows.Security.WLanSvc.TableTitles.OneXEapConfig"), ConvertOneXEapInfo(eapConfig as XmlElement));

            // Even with no optional data, the result still holds the four timing keys.
            return result;
        }
    }
}
