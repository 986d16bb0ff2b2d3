/*
 * Batch update item that also records which log matcher produced it.
 */
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Audit
{
    internal class InitiatorUpdateItem : BatchUpdateItem
    {
        internal string Matcher { get; set; }
    }
}
