/*
 * Supplies SignalR with the user id of each hub connection, read as the account id of the
 * connection's principal. A connection without a principal gets a null user id.
 */
using Cyverex.ServiceManager.Authorization.Contracts;
using EnsureThat;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Cyverex.ServiceManager.Notifications
{
    internal class UserIdProvider : IUserIdProvider
    {
        private readonly ILogger<UserIdProvider> log;

        public UserIdProvider(ILogger<UserIdProvider> log)
        {
            // A null logger fails at construction with an exception from EnsureThat.
            EnsureArg.IsNotNull(log, nameof(log));
            this.log = log;
        }

        public string GetUserId(HubConnectionContext connection)
        {
            var user = connection.User;

            if (user is null)
            {
                return null;
            }

            return user.GetAccountId();
        }
    }
}
