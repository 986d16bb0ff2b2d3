/*
 * Converts an input object that describes a global object access auditing entry into a
 * gpoGlobalSaclSetting. Its security descriptor goes through ConvertToSD from
 * SecurityConverterBase. Its SDDL text is copied across through dynamic member access.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    /// <summary>
    /// <b><see cref="gpoSetting.typedSetting"/></b> - <see cref="globalSaclType"/>;
    /// <para>
    /// <b><see cref="gpoPolicySetting.path"/></b> - "Windows Settings/Security Settings/Global Objects/Global Object Access Auditing/...";
    /// </para>
    /// </summary>
    internal class GlobalSaclSettingConverter : SecurityConverterBase
    {
        public GlobalSaclSettingConverter(ILog log, ISecurityDescriptorConverter sdConverter, IJsonSerializer jsonSerializer) : base(log, sdConverter, jsonSerializer)
        {
        }

        public override gpoPolicySetting ConvertPolicySetting(object input, IGpoSettingContext context)
        {
            // The raw descriptor object is kept as it is, because it is needed twice: once for
            // ConvertToSD and once for reading SDDL below.
            var sd = GetObject(input, "SecurityDescriptor");
            var globalSaclType = Get<Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo.globalSaclType>(input, "GlobalSaclType");

            // The name is the enum value's ToString text, so it matches the member name of
            // globalSaclType.
            var setting = new gpoGlobalSaclSetting
            {
                name = globalSaclType.ToString(),
                globalSaclType = globalSaclType,
                securityDescriptor = ConvertToSD(sd, context),

                path = string.Join("/", context.Path, ResPath.GlobalObjectAccessAuditing)
            };

            // SDDL is bound at run time through dynamic. If sd is null, or has no SDDL member,
            // this line throws a RuntimeBinderException.
            setting.SDDL = ((dynamic)sd).SDDL;

            return setting;
        }
    }
}
