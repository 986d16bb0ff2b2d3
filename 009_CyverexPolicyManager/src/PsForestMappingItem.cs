using System.Management.Automation;

namespace Cyverex.PolicyManager
{
    /// <summary>A cross-service search forest mapping as the host hands it to PowerShell: the forest, its GC, the web portal and web query serving it, and its credentials.</summary>
    public class PsForestMappingItem
    {
        public string Forest { get; set; }
        public string GC { get; set; }
        public string WebPortalUrl { get; set; }
        public string WebQueryId { get; set; }
        public PSCredential Credentials { get; set; }
    }
}
