/*
 * Runs a delegate and returns its result under other credentials. It can impersonate a user with a
 * password, synchronously or asynchronously, or use credentials picked by domain id.
 */
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    public interface IRunAsService
    {
        Task<T> RunImpersonatedAsync<T>(string user, string password, Func<Task<T>> func);

        Task<T> RunAsDomainCredentialsAsync<T>(string domainId, Func<Task<T>> func);

        T RunImpersonated<T>(string user, string password, Func<T> func);
    }
}
