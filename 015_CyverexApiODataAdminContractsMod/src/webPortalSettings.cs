using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// The web portal's sign-in and display settings, its texts and its custom messages.
    /// </summary>
    public class webPortalSettings
    {
        [Key]
        public string Id { get; set; }
        public List<string> AllowedAuthMethods { get; set; }
        public bool EnableEntraIdApplicationProxy { get; set; }
        public string DefaultDomainName { get; set; }
        public bool DisableFallbackToSignInForm { get; set; }
        public bool SupportPasswordChangeAtNextLogin { get; set; }
        public bool AllowO365ExternalUsers { get; set; }
        public int AccessTokenLifetimeMinutes { get; set; }
        public int RefreshTokenLifetimeHours { get; set; }
        public string BackgroundImageName { get; set; }
        public string LogoImageName { get; set; }
        public byte[] LogoImage { get; set; }
        public byte[] BackgroundImage { get; set; }
        public bool HideSelfServiceLinks { get; set; }
        public bool HideKeepMeSignedIn { get; set; }
        public bool EnableEnterpriseSearch { get; set; }
        public List<policyWebString> PolicyWebStrings { get; set; }
        public string ExternalUrl { get; set; }
        public bool EnableDoubleClick { get; set; }
        public string DefaultObjectsNumber { get; set; }
        public bool ShowTicket { get; set; }
        public bool ShowComment { get; set; }
        public List<customMessage> CustomMessages { get; set; }
    }

    /// <summary>
    /// A portal text: its default and the administrator's own text, if any.
    /// </summary>
    public class policyWebString
    {
        public string Id { get; set; }
        public string DefaultText { get; set; }
        public string Custom { get; set; }
    }

    /// <summary>
    /// The messages shown after the listed web actions succeed or fail.
    /// </summary>
    public class customMessage
    {
        public string Id { get; set; }
        public List<string> WebActions { get; set; }
        public string SuccessMessage { get; set; }
        public string ErrorMessage { get; set; }
        public string Tag { get; set; }
    }
}
