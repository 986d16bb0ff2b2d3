namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Policies completion resul code
    /// </summary>
    public enum ExecutionResult
    {
        /// <summary>
        /// Operation succesfully completed
        /// </summary>
        Success=0,
        /// <summary>
        /// Operation failed
        /// </summary>
        Failed=1,
        /// <summary>
        /// part of policy was successfully applied
        /// </summary>
        Partialy=2
    }
}
