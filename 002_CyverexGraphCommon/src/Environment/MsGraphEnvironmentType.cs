namespace Cyverex.Graph.Common.Environment
{
    /// <summary>
    /// The Microsoft clouds a Graph connection can target; each has one registered MsGraphEnvironment.
    /// </summary>
    public enum MsGraphEnvironmentType
    {
        Global,
        China,
        Germany,
        US,
        AzureUSGovernmentCloud,
        AzurePPE,
        AzureOneBox
    }
}
