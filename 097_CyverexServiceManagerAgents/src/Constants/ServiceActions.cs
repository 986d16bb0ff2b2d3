namespace Cyverex.ServiceManager.Agents.Constants
{
    /// <summary>
    /// Names of the agent and managed host actions and functions that AgentsSchemaBuilder declares.
    /// </summary>
    public static class ServiceActions
    {
        public const string RegisterAgent = "registerAgent";
        public const string GetMyAgent = "getMyAgent";
        public const string SetAgentInfo = "setAgentInfo";
        public const string ApproveAgent = "approveAgent";
        public const string DeployAgent = "deployAgent";
        public const string UninstallAgent = "uninstallAgent";
        public const string DownloadLogs = "downloadLogs";
        public const string RetrieveLogs = "retrieveLogs";
        public const string NewManagedHost = "newManagedHost";
        public const string DownloadAgent = "downloadAgent";
    }

    /// <summary>
    /// The bound delete action of a managed host.
    /// </summary>
    public static class RequestMethod
    {
        public const string Delete = "delete";
    }

    /// <summary>
    /// Functions bound to an agent.
    /// </summary>
    public static class RequestFunction
    {
        public const string ResolveDns = "resolveDns";
    }

    /// <summary>
    /// Parameter names of those actions.
    /// </summary>
    public static class Parameter
    {
        public const string Id = "id";
        public const string AgentName = "agentName";
        public const string HostName = "hostName";
        public const string Password = "password";
        public const string Version = "version";
        public const string IpAddresses = "ipAddresses";
        public const string VmInfo = "vmInfo";
        public const string OsVersion = "osVersion";
        public const string Info = "info";
        public const string Path = "path";
        public const string HostNames = "hostNames";
        public const string Account = "account";
        public const string InstallAgent = "installAgent";
        public const string UninstallAgent = "uninstallAgent";
        public const string UnregisterBackups = "unregisterBackups";
        public const string Names = "names";
        public const string AddressType = "addressType";
    }
}
