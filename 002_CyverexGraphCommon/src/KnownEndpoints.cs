/*
 * Constant base URIs for each cloud's sign-in authority and graph resource, read by
 * MsGraphEnvironment when it builds its presets.
 */
namespace Cyverex.Graph.Common
{
    public sealed class KnownEndpoints
    {
        /// <summary>
        /// Authority values end with a slash and graph values do not. AppendPath handles both forms
        /// when tenant or version segments are added.
        /// </summary>
        public const string GlobalAuthorityEndpoint = "https://login.microsoftonline.com/";
        public const string USAuthorityEndpoint = "https://login.microsoftonline.us/";
        /// <summary>
        /// This equals USAuthorityEndpoint, and OneBox equals Global. The matching graph constants
        /// pair up the same way, so those presets differ only by their enum key.
        /// </summary>
        public const string AzureUSAuthorityEndpoint = "https://login.microsoftonline.us/";
        public const string GermanyAuthorityEndpoint = "https://login.microsoftonline.de/";
        public const string ChinaAuthorityEndpoint = "https://login.chinacloudapi.cn/";
        public const string PPEAuthorityEndpoint = "https://login.windows-ppe.net/";
        public const string OneBoxAuthorityEndpoint = "https://login.microsoftonline.com/";

        public const string MsGraphEndpoint = "https://graph.microsoft.com";
        public const string MsGraphEndpointUS = "https://graph.microsoft.us";
        public const string MsGraphEndpointAzureUS = "https://graph.microsoft.us";
        public const string MsGraphEndpointGermany = "https://graph.microsoft.de";
        public const string MsGraphEndpointChina = "https://microsoftgraph.chinacloudapi.cn";
        public const string MsGraphEndpointPPE = "https://graph.microsoft-ppe.com";
        public const string MsGraphEndpointOneBox = "https://graph.microsoft.com";
    }
}
