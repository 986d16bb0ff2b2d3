/*
 * Wraps an IConnection so that requests and paged searches get one retry on a new connection when
 * the server is unavailable or times out. Property reads pass straight to the current inner
 * connection, which HandleErrorAsync may swap. The semaphore lets only one caller reconnect at a
 * time. Other errors, and failed or empty reconnects, reach the caller unchanged.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory
{
    // Fault-tolerant with automatic reconnect.
    // 1. Catch error
    // 2. Reconnect to the domain to find a new DC.
    // 3. Retry operation.
    internal sealed class ManagedConnection : IConnection
    {
        /// <summary>
        /// Single-slot gate that serializes reconnects; failing callers that arrive together each
        /// reconnect in turn, starting from whatever inner holds at that moment.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced after a successful reconnect, so every member reads it at call time rather than
        /// keeping its own copy.
        /// </summary>
        private IConnection inner;
        private readonly IConnectionService connectionService;
        private readonly ILog logger;

        public ManagedConnection(string domainId, IConnection inner, IConnectionService connectionService, ILog logger)
        {
            DomainId = domainId;
            this.logger = logger;
            this.inner = inner;            
            this.connectionService = connectionService;
        }

        public RootDse RootDse => inner.RootDse;

        public string ForestName => inner.ForestName;

        public string DomainName => inner.DomainName;

        public string HostName => inner.HostName;

        public string User => inner.User;

        public string Password => inner.Password;

        public int Port => inner.Port;

        internal string DomainId { get; }

        public async Task<R> ExecuteAsync<R>(DirectoryRequest request) where R : DirectoryResponse
        {
            try
            {
                return await (inner.ExecuteAsync<R>(request)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!await HandleErrorAsync(ex))
                {
                    // A bare throw rethrows the original exception with its stack trace intact.
                    throw;
                }
            }

            // The second attempt runs on the new inner connection; if it fails too, that exception
            // goes to the caller with no further retry.
            return await (inner.ExecuteAsync<R>(request)).ConfigureAwait(false);
        }

        public Task<DirectoryResponse> ExecuteAsync(DirectoryRequest request)
        {
            return ExecuteAsync<DirectoryResponse>(request);
        }

        public async Task<System.Collections.Generic.IEnumerable<SearchResultEntry>> SearchAllAsync(SearchRequest request, int pageSize = 2000)
        {
            try
            {
                return await (inner.SearchAllAsync(request, pageSize)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!await HandleErrorAsync(ex))
                {
                    throw;
                }
            }

            return await (inner.SearchAllAsync(request, pageSize)).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns true only when the error is an unavailable or timeout error and the connection
        /// service hands back a non-null connection. A null result, or an exception while
        /// reconnecting, yields false.
        /// </summary>
        private async Task<bool> HandleErrorAsync(Exception ex)
        {
            if (ex is LdapServerUnavailableException || ex is LdapTimeoutException)
            {
                await locker.WaitAsync().ConfigureAwait(false);
                try
                {
                    logger.Warn($"Connection to {inner.HostName}:{Port} failed. Reconnecting...");
                    var connection = await connectionService.ReconnectAsync(DomainId, inner).ConfigureAwait(false);

                    // New connection was found.
                    if (connection != null)
                    {
                        logger.Warn($"Reconnected to {connection.HostName}:{Port}");
                        inner = connection;
                        return true;
                    }
                }
                catch (Exception ex2)
                {
                    // Reconnect failures are only logged here; returning false makes the caller
                    // rethrow its original error.
                    logger.Warn($"Failed to reconnect {inner.HostName}:{Port}.", ex2);
                }
                finally
                {
                    // Released in finally, so a throwing reconnect does not leave the gate held
                    // for later callers.
                    locker.Release();
                }
            }

            return false;
        }
    }
}
