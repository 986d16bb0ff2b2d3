/*
 * Sets a GraphObject's display name from its type, optionally given a full type name.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IDisplayNameAnnotationsCache
    {
        void SetDisplayNameByType(GraphObject item, string fullName = null);
    }
}
