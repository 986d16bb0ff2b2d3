/*
 * Contract for acquiring an asynchronous lock scoped to a system and a type name.
 */
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Backup
{
    public interface ILastStateLocker
    {
        Task<System.IDisposable> LockAsync(string system, string type);
    }
}
