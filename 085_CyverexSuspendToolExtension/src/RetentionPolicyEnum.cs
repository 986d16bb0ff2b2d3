namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// Options to delete the object that is terminated
    /// </summary>
    /// <remarks>
    /// DoNothing: Take no action
    /// DeleteInXDays: The target suspended object will be deleted after the specified days
    /// DeleteAtDate: The target suspended object will be deleted at the specified date
    /// </remarks>
    public enum RetentionPolicyEnum
    {
        /// <summary>
        /// DoNothing is the default value 0. The other options need a day count or a date from the
        /// policy.
        /// </summary>
        DoNothing,
        DeleteInXDays,
        DeleteAtDate
    }
}
