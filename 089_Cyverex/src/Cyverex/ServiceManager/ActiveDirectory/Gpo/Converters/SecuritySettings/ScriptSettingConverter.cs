/*
 * Converts one script entry into a gpoScriptSetting, copying its command, parameters, order,
 * PowerShell flag and raw script bytes as they are read.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
   internal class ScriptSettingConverter : GpoSettingConverterBase
   {
      public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
      {
         // The script type is read once because it chooses both scriptType and the Scripts
         // sub-path built at the end.
         var type = Get(input, "Type", default(scriptType));
         var command = Get<string>(input, "Command");
         var data = Get<byte[]>(input, "ScriptData");

         return new gpoScriptSetting
         {
            name = command,
            command = command,
            parameters = Get<string>(input, "Parameters"),
            scriptType = type,
            order = Get(input, "Order", 0),
            isPowerShell = Get(input, "PSScript", false),
            data = data,

            path = string.Join('/', context.Path, ResPath.Get("Scripts", type))
         };
      }
   }
}
