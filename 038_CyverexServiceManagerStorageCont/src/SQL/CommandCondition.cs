namespace Cyverex.ServiceManager.Storage.Contracts.SQL
{
    /// <summary>
    /// The command condition.
    /// </summary>
    /// <seealso cref="object"/>
    public abstract class CommandCondition
    {
        /// <summary>
        /// Builds the query.
        /// </summary>
        /// <returns></returns>
        public abstract string BuildQuery();
    }
}
