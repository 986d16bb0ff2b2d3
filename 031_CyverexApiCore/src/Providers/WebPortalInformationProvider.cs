/*
 * Turns the web portal settings returned by the communication manager into the API's
 * webPortalSettings. Every field tolerates a null response. Flags then default to false, except
 * ShowComment which defaults to true. Token lifetimes default to 15 minutes and 24 hours, and the
 * other values become null. Policy web strings always list every default string, with any custom
 * text merged in by id. Custom messages are converted one by one, and the result is null when
 * there are none.
 */
using System.Linq;
using Cyverex.Api.OData.Admin.Contracts.Model;
using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Providers;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class WebPortalInformationProvider : IWebPortalInformationProvider
    {
        readonly ICommunicationManager communicationManager;

        public WebPortalInformationProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }

        public webPortalSettings GetWebPortalInformation(bool includeLogoImage, bool includeBackgroundImage)
        {
            // The flags only control whether image data is requested; the names are mapped either
            // way.
            var serviceInfo = communicationManager.GetWebPortalSettings(includeLogoImage, includeBackgroundImage);

            // The fixed Id gives the single settings record a constant key.
            return new webPortalSettings
            {
                Id = "webPortalInformation",
                AllowedAuthMethods = serviceInfo?.AllowedAuthMethods?.Select(m => m.ToString()).ToList(),
                EnableEntraIdApplicationProxy = serviceInfo?.EnableEntraIdApplicationProxy ?? false,
                DefaultDomainName = serviceInfo?.DefaultDomainName,
                DisableFallbackToSignInForm = serviceInfo?.DisableFallbackToSignInForm ?? false,
                SupportPasswordChangeAtNextLogin = serviceInfo?.SupportPasswordChangeAtNextLogin ?? false,
                AllowO365ExternalUsers = serviceInfo?.AllowO365ExternalUsers ?? false,
                AccessTokenLifetimeMinutes = serviceInfo?.AccessTokenLifetimeMinutes ?? 15,
                RefreshTokenLifetimeHours = serviceInfo?.RefreshTokenLifetimeHours ?? 24,
                BackgroundImageName = serviceInfo?.BackgroundImageName,
                LogoImageName = serviceInfo?.LogoImageName,
                HideSelfServiceLinks = serviceInfo?.HideSelfServiceLinks ?? false,
                HideKeepMeSignedIn = serviceInfo?.HideKeepMeSignedIn ?? false,
                EnableEnterpriseSearch = serviceInfo?.EnableEnterpriseSearch ?? false,
                PolicyWebStrings = BuildPolicyWebStrings(serviceInfo?.PolicyWebStrings),
                LogoImage = serviceInfo?.LogoImage,
                BackgroundImage = serviceInfo?.BackgroundImage,
                ExternalUrl = serviceInfo?.ExternalUrl,
                EnableDoubleClick = serviceInfo?.EnableDoubleClick ?? false,
                DefaultObjectsNumber = serviceInfo?.DefaultObjectsNumber,
                ShowTicket = serviceInfo?.ShowTicket ?? false,
                ShowComment = serviceInfo?.ShowComment ?? true,
                CustomMessages = BuildCustomMessages(serviceInfo?.CustomMessages)
            };
        }

        /// <summary>
        /// A null or empty list yields null, not an empty list. Ids and web action values become
        /// strings.
        /// </summary>
        private static System.Collections.Generic.List<customMessage> BuildCustomMessages(System.Collections.Generic.List<PolicyManager.Common.CustomMessage> customMessages)
        {
            if (customMessages == null || customMessages.Count == 0)
            {
                return null;
            }

            return customMessages.Select(cm => new customMessage
            {
                Id = cm.Id.ToString(),
                WebActions = cm.WebActions?.Select(wa => wa.ToString()).ToList(),
                SuccessMessage = cm.SuccessMessage,
                ErrorMessage = cm.ErrorMessage,
                Tag = cm.Tag
            }).ToList();
        }

        /// <summary>
        /// The defaults decide which entries appear. A custom string whose id has no default is
        /// dropped. A default with no custom text gets Custom set to null. Duplicate ids in the
        /// custom list make ToDictionary throw ArgumentException.
        /// </summary>
        private static System.Collections.Generic.List<policyWebString> BuildPolicyWebStrings(System.Collections.Generic.List<PolicyManager.Common.PolicyWebString> policyWebStrings)
        {
            var defaultWebStrings = PolicyManager.Common.SharedWebStrings.GetDefaultWebStrings();
            var customLookup = policyWebStrings?.ToDictionary(ws => ws.Id, ws => ws.Custom) ?? new System.Collections.Generic.Dictionary<System.Guid, string>();

            return defaultWebStrings.Select(kvp => new policyWebString
            {
                Id = kvp.Key.ToString(),
                DefaultText = kvp.Value,
                Custom = customLookup.TryGetValue(kvp.Key, out var custom) ? custom : null
            }).ToList();
        }
    }
}
