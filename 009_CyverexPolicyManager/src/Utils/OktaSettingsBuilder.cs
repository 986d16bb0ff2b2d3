using System.Collections.Generic;
using Cyverex.PolicyManager.Common;
using Cyverex.PolicyManager.Common.Extensions;

namespace Cyverex.PolicyManager.Utils
{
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
