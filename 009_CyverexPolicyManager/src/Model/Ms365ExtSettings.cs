using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Xml;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.PolicyManager.Model
{
    /// <summary>
    /// The Microsoft 365 extension's connection settings ("Office365Ext"): the stored connection account, the
    /// tenant it belongs to (the domain of its user name) and the Azure environment.
    /// </summary>
    public sealed class Ms365ExtSettings
    {
        public PSCredential Credential { get; set; }

        public string TenantId { get; set; }

        public string AzureEnvironment { get; set; }
    }

    /// <summary>
    /// Builds <see cref="Ms365ExtSettings"/> from the extension's saved values; null when the extension has none.
    /// </summary>
    internal static class Ms365ExtSettingsBuilder
    {
        internal static Ms365ExtSettings BuildFromSettings(List<ExtSetVal> settings)
        {
            if (settings == null || settings.Count == 0)
                return null;

            var ret = new Ms365ExtSettings
            {
                Credential = ReadCredential(settings.FirstOrDefault(s => s.Id == "Office365_Credentials")?.Val),
                AzureEnvironment = settings.FirstOrDefault(s => s.Id == "Office365_AzureEnvironment")?.Val
            };

            var userName = ret.Credential?.UserName;
            if (!string.IsNullOrWhiteSpace(userName) && userName.Contains("@"))
                ret.TenantId = userName.Substring(userName.LastIndexOf('@') + 1);

            return ret;
        }

        /// <summary>The saved credentials XML (U, and P encrypted with the machine key) as a PSCredential; null when unreadable.</summary>
        private static PSCredential ReadCredential(string creds)
        {
            if (string.IsNullOrWhiteSpace(creds) || !creds.StartsWith("<?xml version=\"1.0\" encoding=\"utf-16\"?><Credentials") || !creds.EndsWith("/>"))
                return null;

            try
            {
                creds = DbManager.ConvertXmlPasswordFromPrevVersion(creds, true);
                using (var reader = XmlReader.Create(new StringReader(creds)))
                {
                    reader.ReadToFollowing("Credentials");
                    reader.MoveToAttribute("U");
                    var user = reader.ReadContentAsString();
                    reader.MoveToAttribute("P");
                    var pass = DataProtector.DecryptStringAes(reader.ReadContentAsString(), DbManager.GetEk());
                    var secure = new SecureString();
                    foreach (var c in pass) secure.AppendChar(c);
                    return new PSCredential(user, secure);
                }
            }
            catch (Exception ex)
            {
                PolicyManagerWindowsService.GetLog().Error(ex, "Failed to get PSCredential");
            }

            return null;
        }
    }
}
