/*
 * Pairs a setter method with a read-only property for one AdSchema instance.
 */
using Cyverex.ServiceManager.ActiveDirectory.Schema;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IAdSchemaHolder
    {
        void SetAdSchema(AdSchema adSchema);

        AdSchema AdSchema { get; }
    }
}
