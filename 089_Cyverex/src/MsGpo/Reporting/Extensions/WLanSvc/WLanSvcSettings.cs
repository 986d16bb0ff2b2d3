/*
 * Reads the wireless network policies stored in Active Directory under a Group Policy object and
 * turns them into report objects. Their types live in the context's assembly and are reached only
 * through reflection and dynamic calls. Initialize builds the reflection helper first, then
 * collects the policies from the IEEE80211 container and stores them on the new setting object.
 * Any failure is logged as a warning, and Setting is then left unassigned.
 */
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;

using System;
using System.Collections;
using System.Xml;

namespace MsGpo.Reporting.Extensions.WLanSvc
{
	[System.Xml.Serialization.XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WLanSvc")]
	[System.Xml.Serialization.XmlRootAttribute("WLanSvcNetworkSettings", IsNullable = false, Namespace = "http://www.microsoft.com/GroupPolicy/Settings/WLanSvc")]
	public class WLanSvcSettings : GPOExtension
	{
		private const string NS = "Microsoft.GroupPolicy.Reporting.Extensions.WLanSvc";

		[System.Xml.Serialization.XmlElement("WLanSvcSetting")]
		public object Setting { get; set; }

		internal ReflectionUtils utils { get; set; }

		public override void Initialize(dynamic context, log4net.ILog logger)
		{
			try
			{
				var asm = context.GetType().Assembly;

				// This must be set before GetLHPoliciesFromAD runs, because that method uses it
				// for every policy it reads.
				utils = new ReflectionUtils(asm);

				dynamic setting = utils.New($"{NS}.WLanSvcSetting");
				var ds = context.GetDSContext();
				var path = context.GetDSPath();

				// Get Policy for Vista
				var ldapPathForPolicy = ds.MakeLdapPath(string.Format("CN=IEEE80211, CN=Windows, CN=Microsoft,{0}", path));
				var wLanPolicies = GetLHPoliciesFromAD(ldapPathForPolicy, "Vista", null);
				// ToArray with the WLanPolicy type builds a typed array rather than object[], so
				// it can be assigned to the property.
				setting.WLanPolicies = wLanPolicies.ToArray(utils.GetTypeByName($"{NS}.WLanPolicy"));

				Setting = setting;
			}
			catch (Exception x)
			{
				logger.Warn(x);
			}
		}

		private ArrayList GetLHPoliciesFromAD(string ldapPath, string wLanPolicyType, ArrayList oldList)
		{
			var childWlanPolicies = new System.DirectoryServices
				.DirectoryEntry(ldapPath, null, null, System.DirectoryServices.AuthenticationTypes.Secure).Children;
			// Policies are appended to a list passed in by the caller; here null is passed, so a
			// new list is made.
			var wLanPolicyList = oldList ?? new ArrayList();
			// extract the Policy level Settings
			foreach (System.DirectoryServices.DirectoryEntry childWlanPolicyObj in childWlanPolicies)
			{

				string wLanPolicyData = childWlanPolicyObj.Properties["ms-net-ieee-80211-GP-PolicyData"].Value as string;
				// Children with no policy data are skipped.
				if(!string.IsNullOrEmpty(wLanPolicyData))
				{
					XmlDocument xmlDoc = new XmlDocument();
					// Malformed XML throws here and ends the whole read in Initialize's catch.
					xmlDoc.LoadXml(wLanPolicyData);
					string x = xmlDoc.InnerXml;
					dynamic wLanPolicy = utils.InvokeStatic($"{NS}.WLanSvcSetting", "DeserializeWlanPolicy", x);

					if (wLanPolicy.ProfileList != null)
					{
						wLanPolicy.Profiles = utils.InvokeStatic($"{NS}.WLanSvcSetting", "DeserializeWlanProfileList", wLanPolicy.ProfileList);
					}
					var enumPolicyType = utils.GetEnumValue($"{NS}.WLanPolicyType", wLanPolicyType);
					// PolicyType is set through reflection, with "Vista" resolved to the enum
					// member of that name.
					wLanPolicy.GetType().GetProperty("PolicyType").SetValue(wLanPolicy, enumPolicyType);
					wLanPolicyList.Add(wLanPolicy);
				}

			}

			return wLanPolicyList;
		}
	}
}
