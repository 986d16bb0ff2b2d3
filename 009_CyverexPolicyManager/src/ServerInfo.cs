namespace Cyverex.PolicyManager
{
    /// <summary>This server's id and name as the configuration DB's serverinfoDb table holds them.</summary>
    internal class ServerInfo
    {
        public string Id { get; set; }
        public string Fqdn { get; set; }
    }
}
