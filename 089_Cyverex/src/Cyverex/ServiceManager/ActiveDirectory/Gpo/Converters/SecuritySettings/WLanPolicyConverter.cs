/*
 * Converts a Group Policy wireless LAN policy, read from the input object by reflection, into a
 * gpoWLanPolicy model. ConvertPolicySetting reads the global flags, the profiles and the raw
 * profile list from the input. When the profiles are absent, it deserializes the profile list
 * through a static method in the input's own assembly. Profiles and network filters are stored as
 * indented JSON strings, and each global flag becomes a switch value.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
    internal partial class WLanPolicyConverter : GpoSettingConverterBase
    {
        protected readonly ILog _log;
        protected readonly IJsonSerializer _jsonSerializer;
        /// <summary>
        /// Replaced on every ConvertPolicySetting call, so it always targets the assembly of the
        /// most recent input.
        /// </summary>
        internal ReflectionUtils utils { get; set; }

        private const string ResNs = "Settings.Windows.Security.WLanSvc";

        public WLanPolicyConverter(
            ILog log,
            IJsonSerializer jsonSerializer)
        {
            _log = log;
            _jsonSerializer = jsonSerializer;
        }

        public override gpoPolicySetting ConvertPolicySetting(
            object input,
            IGpoSettingContext context)
        {
            utils = new ReflectionUtils(input.GetType().Assembly);

            var globalFlags = Get<object>(input, "GlobalFlags");
            var _AllProfiles = Get<object>(input, "Profiles");
            var _ProfileList = Get<object>(input, "ProfileList");

            // The fallback runs only when Profiles is missing and ProfileList is present. If both
            // are null, _AllProfiles stays null and is passed to ConvertProfilesInfo as is.
            if (_AllProfiles == null && _ProfileList != null)
            {
                _AllProfiles = utils.InvokeStatic(
                    "Microsoft.GroupPolicy.Reporting.Extensions.WLanSvc.WLanSvcSetting",
                    "DeserializeWlanProfileList",
                    new object[] { _ProfileList });
            }

            // StringEnumConverter writes enum members by name instead of number. This keeps the
            // stored JSON readable and independent of the numeric enum values.
            var ProfileList = JsonConvert.SerializeObject(ConvertProfilesInfo(_AllProfiles).ToList(), Formatting.Indented, new StringEnumConverter());
            var NetworkFilter = JsonConvert.SerializeObject(ConvertFilterInfo(input), Formatting.Indented, new StringEnumConverter());
            return new gpoWLanPolicy
            {
                name = Get<string>(input, "Name"),
                description = Get<string>(input, "Description"),
                policyType = Get<wLanPolicyType>(input, "PolicyType"),

                //Global Flags
                enableAutoConfig = ConvertToSwitch(globalFlags, "EnableAutoConfig"),
                showDeniedNetwork = ConvertToSwitch(globalFlags, "ShowDeniedNetwork"),
                enableSoftAP = ConvertToSwitch(globalFlags, "EnableSoftAP"),
                enableExplicitCreds = ConvertToSwitch(globalFlags, "EnableExplicitCreds"),
                allowEveryoneToCreateAllUserProfiles = ConvertToSwitch(globalFlags, "AllowEveryoneToCreateAllUserProfiles"),
                onlyUseGPProfilesForAllowedNetworks = ConvertToSwitch(globalFlags, "OnlyUseGPProfilesForAllowedNetworks"),
                onlyUseGPProfilesForAllowedNetworksSpecified = ConvertToSwitch(globalFlags, "OnlyUseGPProfilesForAllowedNetworksSpecified"),

                //GP Root
                blockPeriod = Get<string>(input, "BlockPeriod"),

                //Collections
                networkFilter = NetworkFilter,
                profileList = ProfileList,

                //Internal
                path = string.Join("/", context.Path, ResPath.WLanPolicies),
            };
        }
    }
}
