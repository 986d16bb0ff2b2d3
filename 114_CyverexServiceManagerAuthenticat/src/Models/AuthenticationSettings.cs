/*
 * Holds authentication options: allowed scheme names, remember-me controls and redirect settings.
 */
using System;

namespace Cyverex.ServiceManager.Authentication.Contracts.Models
{
    public class AuthenticationSettings
    {
        public string[] AllowedAuthenticationSchemes { get; set; } = null;
        public bool DenyRememberMe { get; set; } = false;
        /// <summary>
        /// Nullable, so null means no duration has been set.
        /// </summary>
        public TimeSpan? RememberMeDuration { get; set; } = null;
        public string RedirectSvc { get; set; } = null;
        public string UILoginFormRedirectUrlParam { get; set; }
    }
}
