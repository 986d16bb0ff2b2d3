/*
 * Builds an 802.3 settings report by loading report types at runtime from the assembly of the
 * context object. Initialize creates the ReflectionUtils helper, derives an LDAP path under the
 * context's directory path and calls GetLanPoliciesFromAD. That method turns the policy XML stored
 * on each child object into a LanPolicy instance. Initialize must run first because
 * GetLanPoliciesFromAD relies on the helper it sets. Any failure is logged as a warning and leaves
 * Setting as it was.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections;
using System.DirectoryServices;
using log4net;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;

namespace MsGpo.Reporting.Extensions.Dot3Svc
{
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Dot3Svc")]
    [XmlRoot("Dot3SvcSettings", Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Dot3Svc", IsNullable = false)]
    public class Dot3SvcSettings : GPOExtension
    {
        /// <summary>
        /// Typed as Object because the concrete Dot3SvcSetting type exists only in the assembly
        /// loaded at runtime.
        /// </summary>
        [XmlElement("Dot3SvcSetting")]
        public Object Setting { get; set; }

        /// <summary>
        /// Set by Initialize and read by GetLanPoliciesFromAD.
        /// </summary>
        internal ReflectionUtils utils { get; set; }

        public override void Initialize(dynamic context, ILog logger)
        {
            // A null context returns early, so Setting stays unset.
            if (context == null) return;

            try
            {
                utils = new ReflectionUtils(context.GetType().Assembly);
                dynamic setting = utils.New("Microsoft.GroupPolicy.Reporting.Extensions.Dot3Svc.Dot3SvcSetting");
                var dsContext = context.GetDSContext();
                // If GetDSPath returns "CN=P,DC=x", the container becomes
                // "CN=IEEE8023,CN=Windows,CN=Microsoft,CN=P,DC=x".
                var ldapPath = dsContext.MakeLdapPath(string.Format("CN=IEEE8023,CN=Windows,CN=Microsoft,{0}", (object)context.GetDSPath()));

                var policies = GetLanPoliciesFromAD(ldapPath);

                // ToArray(Type) produces an array typed as LanPolicy rather than object[].
                setting.LanPolicies = policies.ToArray(utils.GetTypeByName("Microsoft.GroupPolicy.Reporting.Extensions.Dot3Svc.LanPolicy"));
                Setting = setting;

            }
            catch (Exception e)
            {
                // Directory, XML and reflection errors all land here, so one bad child discards
                // every policy.
                logger.Warn(e);
            }

        }

        private ArrayList GetLanPoliciesFromAD(string ldapPath)
        {
            var policies = new ArrayList();

            // Null user name and password make the bind use the current process credentials.
            var de = new DirectoryEntry(ldapPath, null, null, AuthenticationTypes.Secure);
            foreach (var profile in de.Children)
            {
                String data = ((DirectoryEntry)profile).Properties["ms-net-ieee-8023-GP-PolicyData"].Value as string;

                // Children with a missing or empty policy attribute are skipped.
                if (!String.IsNullOrEmpty(data))
                {
                    var document = new XmlDocument();
                    // Malformed XML throws here and aborts the whole scan through the catch in
                    // Initialize.
                    document.LoadXml(data);
                    dynamic policy = utils.InvokeStatic("Microsoft.GroupPolicy.Reporting.Extensions.Dot3Svc.Dot3SvcSetting", "DeserializeLanPolicy", new object[] { document.InnerXml });
                    // The profile list is deserialized into Profiles only when the policy has one.
                    if (policy.ProfileList != null)
                    {
                        policy.Profiles = utils.InvokeStatic("Microsoft.GroupPolicy.Reporting.Extensions.Dot3Svc.Dot3SvcSetting", "DeserializeLanProfileList", policy.ProfileList);
                    }

                    policies.Add(policy);
                }
            }
            return policies;
        }


    }
}
