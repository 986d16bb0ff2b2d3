/*
 * Condition whose SQL text is exactly the assigned Query string.
 */
using Cyverex.ServiceManager.Storage.Contracts.SQL;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class RawCommandCondition : CommandCondition
    {
        public string Query { get; set; }

        public override string BuildQuery()
        {
            return this.Query;
        }
    }
}
