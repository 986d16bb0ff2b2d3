/*
 * Reads eight named firewall values from the input through GetObject and copies each into the
 * matching nullable field of a gpoFirewallGlobalSettings, leaving the field null when its value is
 * absent. The version number is split into "major.minor" text and the idle time is divided by 60.
 * The result is given a fixed name and a path under the context path, and is marked NotConfigured
 * when no field other than path, name and objectType ends up non-null.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System;
using System.Linq;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings
{
	using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;

	/// <summary>
	/// Represents a class that converts firewall global settings for a group policy object (GPO).
	/// </summary>
	class FirewallGlobalSettingsConverter : GpoSettingConverterBase
	{
		/// <summary>
		/// Converts the policy setting to a gpoPolicySetting object.
		/// </summary>
		/// <param name="input">The input object representing the policy setting.</param>
		/// <param name="context">The GPO setting context.</param>
		/// <returns>The converted gpoPolicySetting object.</returns>
		public override gpoPolicySetting ConvertPolicySetting(
			object input,
			IGpoSettingContext context
		)
		{
			// The version is built from the high byte and the low byte of its value. For example,
			// 522 (0x020A) gives (0x0200 >> 8) = 2 and 0x0A = 10, so the text is "2.10".
			dynamic policyVersion = GetObject(input, "PolicyVersion", null);
			dynamic sdpValue = GetObject(input, "DisableStatefulFTP", null);
			dynamic pptpValue = GetObject(input, "DisableStatefulPPTP", null);
			dynamic exemptValue = GetObject(input, "IPSecExempt", null);
			dynamic natValue = GetObject(input, "IPSecThroughNAT", null);
			dynamic keyEncodingValue = GetObject(input, "PresharedKeyEncoding", null);
			// This key is read exactly as spelled. Its value is later divided by 60 using integer
			// division, which truncates: 300 becomes 5 and 90 becomes 1.
			dynamic saIdleValue = GetObject(input, "SAIdlTime", null);
			dynamic crlCheckValue = GetObject(input, "StrongCRLCheck", null);

			gpoFirewallGlobalSettings policySetting = new gpoFirewallGlobalSettings
			{
				policyVersion = policyVersion == null
					? null
					: string.Format("{0}.{1}",
					((int)policyVersion.Value & 0xFF00) >> 8,
					
					policyVersion.Value & (byte)0xFF),
				
				disableStatefulFTP = sdpValue == null
					? null
					: (bool?)sdpValue.Value,
				
				disableStatefulPPTP = pptpValue == null
					? null
					: (bool?)pptpValue.Value,
				
				IPSecExempt = exemptValue == null
					? null
					: (IPSecExempt?)exemptValue.Value,
				
				IPSecThroughNAT = natValue == null
					? null
					: (IPSecThroughNAT?)natValue.Value,
				
				presharedKeyEncoding = keyEncodingValue == null
					? null
					: (presharedKeyEncoding?)keyEncodingValue.Value,
				
				SAIdleTime = saIdleValue == null
					? null
					: (int?)saIdleValue.Value / 60,
				
				strongCRLCheck = crlCheckValue == null
					? null
					: (strongCRLCheck?)crlCheckValue.Value
			};

			policySetting.name = "Global Settings";
			policySetting.path = string.Join("/", context.Path, ResPath.FirewallPolicies);

			var result = (gpoFirewallGlobalSettings)policySetting;
			// If every entry other than path, name and objectType is null, the state becomes
			// NotConfigured. Otherwise the state is left unchanged.
			if (result.Properties.Where(kv => kv.Key != "path" && kv.Key != "name" && kv.Key != "objectType" && kv.Value is not null).Count() == 0)
				result.state = policyState.NotConfigured;

			return result;
		}
	}
}
