/*
 * Runs an async database command and repeats it after a delay while its failures map to a retry
 * rule. Each caught exception goes through the error translator, then GetRetry picks a delay and
 * attempt limit. Rules come first from RetryErrors in the connection settings, matched by native
 * error number, and otherwise from built-in rules per translated exception type. The loop rethrows
 * when no rule applies, when the attempt index reaches the limit, or when the delay is zero;
 * otherwise it logs and waits before running the command again.
 */
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.SQL;
using log4net;
using Microsoft.Data.SqlClient;
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Storage.Extensions;
using Cyverex.ServiceManager.Storage.Contracts.Exceptions;
using System.Security.Authentication;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class StorageErrorRetry : IStorageErrorRetry
    {
        private readonly ILog logger;
        private readonly IStorageErrorTranslator errorTranslator;
        private readonly Cyverex.ServiceManager.Storage.Contracts.SQL.IDatabaseConnectionService connectionService;

        /// <summary>
        /// Delays are milliseconds; the attempt values are retry limits, not total runs.
        /// </summary>
        private const int DefaultRetryAttempts = 10;
        private const int DeadLockRetryDelay = 300;
        private const int CommonRetryDelay = 5 * 1000;
        private const int SrvBusyRetryDelay = 10 * 1000;
        private const int LoginFailedRetryDelay = 10 * 1000;
        private const int LoginFailedAttempts = 30;
        private const int ShutdownRetryDelay = 10 * 1000;
        private const int ShutdownAttempts = 30;

        public StorageErrorRetry(ILog logger, IStorageErrorTranslator errorTranslator, Cyverex.ServiceManager.Storage.Contracts.SQL.IDatabaseConnectionService connectionService)
        {
            this.logger = logger;
            this.errorTranslator = errorTranslator;
            this.connectionService = connectionService;
        }

        /// <summary>
        /// idxAttempt starts at 0, so a limit of 10 allows 11 runs. Failures at indexes 0 to 9 wait
        /// and retry, and the failure at index 10 is rethrown.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(Func<Task<T>> command)
        {
            for (int idxAttempt = 0; ; idxAttempt++)
            {
                try
                {
                    return await command();
                }
                catch (Exception ex)
                {
                    var translated = this.errorTranslator.Translate(ex);
                    var retry = GetRetry(translated);
                    if (retry == null || idxAttempt >= retry.MaxRetries || retry.RetryDelay == 0)
                    {
                        this.logger.Warn($"Not retrying SQL error. Attempt: {idxAttempt} Max: {retry?.MaxRetries} Msg: {ex.Message} Type: {ex.GetType()} Native: {ex.GetNativeErrors()}");
                        // Rethrows the original exception with its stack, not the translated one.
                        throw;
                    }
                    await HandleRetryAsync(ex, idxAttempt, retry);
                }
            }            
        }

        /// <summary>
        /// Same loop for commands with no result; break ends it after the first success.
        /// </summary>
        public async Task ExecuteAsync(Func<Task> command)
        {
            for (int idxAttempt = 0; ; idxAttempt++)
            {
                try
                {
                     await command();
                    break;
                }
                catch (Exception ex)
                {
                    var translated = this.errorTranslator.Translate(ex);
                    var retry = GetRetry(translated);
                    if (retry == null || idxAttempt >= retry.MaxRetries || retry.RetryDelay == 0)
                    {
                        this.logger.Warn($"Not retrying SQL error. Attempt: {idxAttempt} Max: {retry?.MaxRetries} Msg: {ex.Message} Type: {ex.GetType()} Native: {ex.GetNativeErrors()}");
                        throw;
                    }
                    await HandleRetryAsync(ex, idxAttempt, retry);
                }
            }
        }

        /// <summary>
        /// Reports only whether a rule exists; attempt counts are not considered.
        /// </summary>
        public bool IsRetriable(Exception error)
        {
            var translated = this.errorTranslator.Translate(error);
            var retry = GetRetry(translated);
            return retry != null;
        }

        /// <summary>
        /// Delays above the deadlock ceiling are logged as errors, shorter ones as warnings.
        /// Deadlock delays are always warnings, and any settings-based delay of one second or more
        /// is an error.
        /// </summary>
        private async Task HandleRetryAsync(Exception ex, int idxAttempt, RetryParameters retry)
        {
            if (retry.RetryDelay > DeadLockRetryDelay)
            {
                this.logger.Error($"Retrying SQL error. Attempt: {idxAttempt} Msg: {ex.Message} Delay: {retry.RetryDelay} Type: {ex.GetType()}");
            }
            else
            {
                this.logger.Warn($"Retrying SQL error. Attempt: {idxAttempt} Msg: {ex.Message} Delay: {retry.RetryDelay} Type: {ex.GetType()}");
            }
            await Task.Delay(retry.RetryDelay);
        }

        private RetryParameters GetRetry(Exception translated)
        {
            // A matching settings entry overrides the built-in type rules. Its RetryDelay is in
            // seconds, so an entry with delay 2 and MaxRetries 3 gives 2000 ms and 3 retries.
            var settingsRetries = this.connectionService.GetSettings()?.RetryErrors;
            if (settingsRetries?.Any() == true)
            {
                var errors = translated.CollectErrors();
                if (errors?.Any() == true)
                {
                    // Settings entries are checked in order, and the first whose ErrorCode appears
                    // among the collected errors wins.
                    var retry = settingsRetries.FirstOrDefault(ce => errors.Any(e => e.Number == ce.ErrorCode));
                    if (retry != null)
                    {
                        // A matching entry with zero delay or zero retries marks the error as not
                        // retryable, even when a type rule below would apply.
                        if (retry.RetryDelay == 0 || retry.MaxRetries == 0)
                        {
                            return null;
                        }
                        return new RetryParameters
                        {
                            RetryDelay = retry.RetryDelay * 1000,
                            MaxRetries = retry.MaxRetries
                        };
                    }
                }
            }

            // Random.Next excludes its upper bound, so deadlock retries wait 100 to 299 ms with
            // jitter.
            if (translated is DeadlockException)
            {
                return new RetryParameters
                {
                    RetryDelay = new Random().Next(100, DeadLockRetryDelay),
                    MaxRetries = DefaultRetryAttempts
                };                
            }

            if (translated is ServiceBusyException)
            {
                return new RetryParameters
                {
                    RetryDelay = SrvBusyRetryDelay,
                    MaxRetries = DefaultRetryAttempts
                };
            }

            // Thirty retries at 10 s each means up to about five minutes of waiting for login
            // failures.
            if (translated is LoginFailedException)
            {
                return new RetryParameters
                {
                    RetryDelay = LoginFailedRetryDelay,
                    MaxRetries = LoginFailedAttempts
                };

            }

            if (translated is ServerShutdownException)
            {
                return new RetryParameters
                {
                    RetryDelay = ShutdownRetryDelay,
                    MaxRetries = ShutdownAttempts
                };
            }

            // These transient kinds share a 5 s delay and 10 retries.
            if (translated is DatabaseNotAvailableException ||
               translated is RequestProcessingException ||
               translated is MemoryTimeoutException ||
               translated is ConnectionClosedException ||
               translated is GenericTimeoutException ||
               translated is SevereErrorException ||
               translated is NetworkNameNotAvailableException
            )
            {
                return new RetryParameters
                {
                    RetryDelay = CommonRetryDelay,
                    MaxRetries = DefaultRetryAttempts 
                };
            }
            // Any other error, including an untranslated one, is not retried.
            return null;
        }
    }
}
