/*
 * Runs Exchange PowerShell commands over a shell session and retries them. Every invoke overload
 * ends in InvokePipelineAsync, which runs the pipeline under a Polly policy that retries on
 * throttling, session and service exceptions. Before each retry it disposes the shell session, and
 * an attempt reconnects through the supplied delegate when the session is null or reports itself
 * invalid. Parse errors are rewrapped as ExchangeServiceException. Dispose or the finalizer runs
 * the deallocator delegate at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.PowerShell.Contracts;
using log4net;
using Polly;

namespace Cyverex.ServiceManager.Office365.Exchange {
    /// <summary>
    /// Exchange session implementation
    /// </summary>
    public class ExchangeSession : IExchangeSession, IDisposable {
        /// <summary>
        /// With three retries and a fixed 5000 ms wait, a pipeline runs at most four times and
        /// waits at most 15 seconds in total between attempts.
        /// </summary>
        private const int AttemptCount = 3;
        private const int ThrottlingDelay = 5000;

        /// <summary>
        /// deallocator is cleared after its first run, so Dispose and the finalizer cannot both
        /// release the resources.
        /// </summary>
        private Action deallocator;
        /// <summary>
        /// Supplies a new shell session whenever the current one is null or not valid at the start
        /// of an attempt.
        /// </summary>
        private Func<Task<IShellSession>> reconnect;
        private IShellSession shellSession;
        private readonly ILog logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="shellSession">Shell session</param>
        /// <param name="deallocator">Resource disposer</param>
        public ExchangeSession(ILog logger, IShellSession shellSession, Action deallocator, Func<Task<IShellSession>> reconnect) {
            this.logger = logger;
            this.shellSession = shellSession;
            this.deallocator = deallocator;
            this.reconnect = reconnect;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<IShellObject>> InvokeAsync(string command, object parameters) {
            // Reflects over the object's public properties to build a name-to-value dictionary; a
            // null object gives a null dictionary, meaning no parameters.
            var props = parameters?.GetType().GetProperties();
            return await InvokeAsync(command, props?.ToDictionary(p => p.Name, p => p.GetValue(parameters, null)));
        }

        /// <inheritdoc />
        public async Task<IEnumerable<IShellObject>> InvokeAsync(string command, IDictionary parameters = null) {
            return await InvokePipelineAsync(new[] { new PipelineCommand { Command = command, Parameters = parameters } }, null);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<IShellObject>> InvokePipelineAsync(IEnumerable<PipelineCommand> commands, IEnumerable input) {
            IEnumerable<IShellObject> psData = null;
            var retryPolicy = Polly.Policy
                .Handle<Exceptions.ExchangeThrottlingException>()
                .Or<Exceptions.ExchangeSessionException>()
                .Or<Exceptions.ExchangeServiceException>()
                .WaitAndRetryAsync(AttemptCount, _ => TimeSpan.FromMilliseconds(ThrottlingDelay),
                    (exception, timeSpan, context) => {
                        // The session is disposed before every retry; the next attempt then relies
                        // on the IsValid check to decide whether to reconnect.
                        shellSession?.Dispose();
                    });
            // The Polly context carries a text form of each command with its parameters, joined by
            // commas; Aggregate without a seed throws on an empty command list.
            var contextData = new Context(commands.Select(cmd => cmd.Command + " " + string.Join(" ", cmd.Parameters?.Cast<object>() ?? Enumerable.Empty<object>())).Aggregate((a, b) => $"{a}, {b}"));

            try {
                await retryPolicy.ExecuteAsync(async () => {
                    if (shellSession == null || !shellSession.IsValid) {
                        shellSession = await reconnect();
                    }
                    // psData keeps only the result of the last successful attempt.
                    psData = shellSession.InvokePipeCommand(commands, input);
                });
            } catch (ParseException parseException) {
                logger.Warn("Exchange internal Powershell exception", parseException);
                // ParseException is not among the retried types, so a parse error fails at once
                // and is rewrapped for callers.
                throw new Exceptions.ExchangeServiceException(parseException);
            } catch (Exception) {
                throw;
            }

            // ToArray enumerates the results before returning, so any deferred enumeration runs
            // here.
            return psData?.ToArray();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~ExchangeSession() {
            Free();
        }

        /// <inheritdoc />
        public void Dispose() {
            Free();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Release resources
        /// </summary>
        protected virtual void Free() {
            if (deallocator != null) {
                deallocator();
                deallocator = null;
            }
        }
    }
}
