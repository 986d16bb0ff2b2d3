using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Security;
using System.Xml;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Extensions;

namespace Cyverex.PolicyManager.Utils
{
    /// <summary>
    /// The Microsoft 365 extension's ("Office365Ext") connection settings the identity providers need: the stored
    /// connection account, the tenant (named by the account's domain, resolved by Ms365Utils.ResolveTenantIdByName)
    /// and the Azure environment.
    /// </summary>
    internal sealed class Ms365ExtSettings
    {
        public PSCredential Credential { get; set; }

        public string TenantId { get; set; }

        public string AzureEnvironment { get; set; }
    }

    internal static class Ms365ExtSettingsBuilder
    {
        /// <summary>
        /// Builds the settings from the extension's stored values; null when there are none. The credential is null
        /// when "Office365_Credentials" is blank or cannot be read.
        /// </summary>
        public static Ms365ExtSettings BuildFromSettings(List<ExtSetVal> settings)
        {
            if (settings == null || settings.Count == 0)
                return null;

            var wrapper = new ExtSettingsCollectionWrapper(settings);
            var credential = ReadCredential(wrapper.GetValue("Office365_Credentials"));
            string userName = credential?.UserName;
            int at = userName == null ? -1 : userName.LastIndexOf('@');
            return new Ms365ExtSettings
            {
                Credential = credential,
                TenantId = at < 0 ? null : userName.Substring(at + 1),
                AzureEnvironment = wrapper.GetValue("Office365_AzureEnvironment")
            };
        }

        /// <summary>
        /// Reads a stored credential: <Credentials U="user" P="AES-encrypted password"/>, the password encrypted
        /// with the configuration database's key (as CPSHost reads the same values into PowerShell variables).
        /// </summary>
        internal static PSCredential ReadCredential(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !value.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") || !value.EndsWith("/>"))
                return null;

            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(value)))
                {
                    reader.ReadToFollowing("Credentials");
                    reader.MoveToAttribute("U");
                    string user = reader.ReadContentAsString();
                    reader.MoveToAttribute("P");
                    string password = Common.Misc.DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                    var secure = new SecureString();
                    foreach (char c in password)
                        secure.AppendChar(c);
                    return new PSCredential(user, secure);
                }
            }
            catch (Exception exc)
            {
                PolicyManagerWindowsService.GetLog().Error(exc, "Failed to read the Microsoft 365 credential");
                return null;
            }
        }
    }

    /// <summary>
    /// The Okta extension's ("OktaExt") settings, one stored value each, named "Okta_" and the setting's name.
    /// </summary>
    internal static class OktaSettingsBuilder
    {
        public static OktaSettings BuildFromSettings(List<ExtSetVal> settings)
        {
            if (settings == null || settings.Count == 0)
                return null;

            var wrapper = new ExtSettingsCollectionWrapper(settings);
            return new OktaSettings
            {
                Domain = wrapper.GetValue("Okta_Domain"),
                AuthServer = wrapper.GetValue("Okta_AuthServer"),
                ClientId = wrapper.GetValue("Okta_ClientId"),
                ClientSecret = wrapper.GetValue("Okta_ClientSecret"),
                Anchor = wrapper.GetValue("Okta_Anchor"),
                AdAnchor = wrapper.GetValue("Okta_AdAnchor"),
                Ms365Anchor = wrapper.GetValue("Okta_Ms365Anchor")
            };
        }
    }
}
