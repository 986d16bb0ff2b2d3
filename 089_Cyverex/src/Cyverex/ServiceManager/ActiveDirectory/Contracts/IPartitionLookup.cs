/*
 * Maps an object distinguished name, with an optional forest name, to its Partition, and also
 * exposes a parameterless Reset.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Contracts
{
    interface IPartitionLookup
    {
        void Reset();

        Task<Partition> GetByObjectDnAsync(string dn, string forestName = null);
    }
}
