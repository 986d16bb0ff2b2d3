/*
 * Converts an event log security setting into a gpoEventLogPolicy. Its name comes from the report
 * library's EventLogPolicyRenderer, which is created by reflection from the input's assembly with
 * the Machine settings context and cached in _renderer. For the retention period setting, the Item
 * value is parsed into logRetentionMethod; otherwise it is kept as read.
 */
using System;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
   internal class SecurityEventLogConverter : GpoSettingConverterBase
   {
      private object _renderer;

      public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
      {
         var eventLogSetting = ReflectionUtils.Invoke(GetUserRightsPolicyRenderer(input), "GetCellItem", input, 0u);
         var evItemName = Get(input, "Name", default(eventLogName));
         var evItem = Get<object>(input, "Item");
         if (evItemName == eventLogName.AuditLogRetentionPeriod)
         {
            // A value that does not parse is kept unchanged.
            evItem = Enum.TryParse(evItem.ToString(), out logRetentionMethod retentionMethod) ? retentionMethod : evItem;
         }

         return new gpoEventLogPolicy
         {
            name = eventLogSetting?.ToString(),
            eventLogPolicyName = Get(input, "Name", default(eventLogName)),
            eventLogCategory = Get(input, "Log", default(eventLogCategory)),
            retentionMethod = (evItem as logRetentionMethod?),
            number = (int?)(evItem as uint?),
            state = ConvertToSwitch(evItem),

            path = string.Join('/', context.Path, ResPath.EventLog)
         };
      }

      private object GetUserRightsPolicyRenderer(object input)
      {
         if (_renderer != null)
            return _renderer;

         var rules = new ReflectionUtils(input.GetType().Assembly);
         var context = rules.GetSettingsContext("Machine");

         _renderer = rules.New("Microsoft.GroupPolicy.Reporting.Html.Settings.Windows.Security.EventLog.EventLogPolicyRenderer", context);
         return _renderer;
      }
   }
}
