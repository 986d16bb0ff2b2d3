namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// Schema namespaces of the cloud site entities. The policies look these types up as
    /// "cyverex.graph.&lt;name&gt;", so every entity registered here stands in that namespace.
    /// </summary>
    internal static class ResourceUriStrings
    {
        private const string Graph = "cyverex.graph";

        public const string CloudRecoverySite = Graph;
        public const string AzureRecoverySite = Graph;
        public const string AwsRecoverySite = Graph;
        public const string AzureSubscription = Graph;
        public const string AwsSubscription = Graph;
        public const string RecoverySiteSettings = Graph;
        public const string AzureRecoverySiteSettings = Graph;
        public const string AwsRecoverySiteSettings = Graph;
        public const string ForestRecoveryJob = Graph;
    }
}
