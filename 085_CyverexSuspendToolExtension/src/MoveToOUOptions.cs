namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// Whether to move the source object to a specific OU or keep the object in its original OU
    /// </summary>  
    public enum MoveToOUOptions
    {
        /// <summary>
        /// KeepInOriginal is the default value 0.
        /// </summary>
        KeepInOriginal,
        MoveToSpecified
    }
}
