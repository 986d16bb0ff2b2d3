namespace Cyverex.ServiceManager.Schema.Contracts.Bundles
{
    /// <summary>
    /// Type name of the Teams team entity.
    /// </summary>
    public static class team
    {
        public const string TypeName = "microsoft.graph.team";
    }

    /// <summary>
    /// Type name of the group entity.
    /// </summary>
    public static class group
    {
        public const string TypeName = "microsoft.graph.group";
    }

    /// <summary>
    /// Type name of the Teams channel entity.
    /// </summary>
    public static class channel
    {
        public const string TypeName = "microsoft.graph.channel";
    }
}
