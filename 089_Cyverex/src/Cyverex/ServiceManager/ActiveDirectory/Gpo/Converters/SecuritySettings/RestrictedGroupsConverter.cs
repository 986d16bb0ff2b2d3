/*
 * Turns one restricted-groups entry from a reflected Group Policy report object into a
 * gpoRestrictedGroupPolicy. The group, its members and the groups it belongs to are resolved
 * through the trustee and array helpers of SecurityConverterBase.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
   internal class RestrictedGroupsConverter : SecurityConverterBase
   {
      public RestrictedGroupsConverter(ILog log, ISecurityDescriptorConverter sdConverter, IJsonSerializer jsonSerializer) : base(log, sdConverter, jsonSerializer)
      { }

      public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
      {
         // The group is resolved once and reused below, both as the group field and as the source
         // of the setting name.
         securityPrincipal group = ConvertFromTrustee(GetObject(input, "GroupName"), context);

         var setting = new gpoRestrictedGroupPolicy
         {
            group = group,
            member = ConvertFromArray(GetObject(input, "Member"), context),
            memberOf = ConvertFromArray(GetObject(input, "Memberof"), context)
         };

         setting.name = ConvertToString(group);
         // Every restricted group lands under the same RestrictedGroups segment appended to the
         // context path.
         setting.path = string.Join('/', context.Path, ResPath.RestrictedGroups);
         return setting;
      }
   }
}
