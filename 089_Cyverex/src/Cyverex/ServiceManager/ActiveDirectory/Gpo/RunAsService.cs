/*
 * Runs delegates under another Windows account. A user name and password are logged on with the
 * NewCredentials logon type, and the resulting handle impersonates that account while the delegate
 * runs, either synchronously or asynchronously. The domain variant first loads the domain by id
 * and uses its stored connection account.
 */
using System.Security.Principal;

using Cyverex.ServiceManager.ActiveDirectory.Contracts;

using log4net;

using SimpleImpersonation;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    internal class RunAsService : IRunAsService
    {
        private readonly ILog _logger;
        private readonly IAdDomainManager _domainManager;

        public RunAsService(ILog log, IAdDomainManager domainManager)
        {
            this._logger = log;
            this._domainManager = domainManager;
        }

        public async Task<T> RunImpersonatedAsync<T>(string user, string password, Func<Task<T>> func)
        {
            _logger.Info("Running under account " + user);
            var credentials = new UserCredentials(user, password);

            // The `using` declaration releases the logon handle only when the method ends, which
            // is after the awaited delegate has finished.
            using var userHandle = credentials.LogonUser(LogonType.NewCredentials);

            return await WindowsIdentity.RunImpersonatedAsync(userHandle, func);
        }

        public async Task<T> RunAsDomainCredentialsAsync<T>(string domainId, Func<Task<T>> func)
        {
            var domain = await this._domainManager.GetByIdAsync(domainId);

            return await RunImpersonatedAsync(domain.Connection.User, domain.Connection.Password, func);
        }

        public T RunImpersonated<T>(string user, string password, Func<T> func)
        {
            using var userHandle = new UserCredentials(user, password).LogonUser(LogonType.NewCredentials);

            return WindowsIdentity.RunImpersonated<T>(userHandle, func);
        }
    }
}
