namespace Cyverex.ServiceManager.Storage.Contracts.SQL
{
    /// <summary>
    /// The condition expressions.
    /// </summary>
    public enum ConditionExpression
    {
        /// <summary>
        /// Checks equality.
        /// </summary>
        Equal,
        /// <summary>
        /// Checks inequality.
        /// </summary>
        NotEqual,
        /// <summary>
        /// Checks if in a list.
        /// </summary>
        In
    }
}
