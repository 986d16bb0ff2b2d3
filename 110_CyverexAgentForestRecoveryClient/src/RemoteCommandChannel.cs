/*
 * Carries the agent's traffic with a remote configuration service. Each public method builds an
 * authenticated Flurl request under the agent's path, sends it, and wraps the call in a Polly
 * retry policy. Every call goes through HandleErrorAsync, which logs the failure, resets the
 * authenticator on 403 and rethrows, so the policy's exception filter decides whether to retry;
 * before each retry the service endpoints are reset. Agent settings and fetched commands supply a
 * server message level, kept in a field, that decides which messages ReportMessageAsync actually
 * sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Cyverex.Agent.ForestRecovery.Client.Contracts;
using Cyverex.Agent.ForestRecovery.Client.Models.Graph;
using Cyverex.Agent.ForestRecovery.Common.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts;
using Cyverex.Agent.ForestRecovery.Contracts.Extensions;
using Cyverex.Agent.ForestRecovery.Core.Contracts;
using Cyverex.Agent.ForestRecovery.Logging;
using Cyverex.Agent.ForestRecovery.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Ensure.That;
using Flurl;
using Flurl.Http;
using log4net;
using Microsoft.Extensions.Logging;
using Polly;

namespace Cyverex.Agent.ForestRecovery.Client
{
    public class RemoteCommandChannel : ICommunicationChannel
    {
        private readonly ILog log;
        private readonly ILogger logger;
        private readonly IAuthenticator authenticator;
        private readonly ICommandConverter commandConverter;
        private readonly ICommandResultConverter resultConverter;
        private readonly IAgentConfiguration agentConfiguration;
        private readonly IServiceEndpoints serviceEndpoints;
        private readonly IHostService hostService;
        /// <summary>
        /// Retries up to 10 times with delays of 2^attempt seconds (2 s, 4 s, … 1024 s, about 34
        /// minutes in total), for auth, relay and network failures as judged by ExceptionHandler.
        /// </summary>
        private readonly IAsyncPolicy longRetrypolicy;
        /// <summary>
        /// Retries up to 5 times with delays of 2, 4, 8, 16 and 32 seconds (62 s in total), only
        /// for socket errors and 502/503/504 responses.
        /// </summary>
        private readonly IAsyncPolicy networkShortRetrypolicy;
        /// <summary>
        /// Minimum severity the server wants to receive; starts at informational and is changed
        /// only by UpdateLogLevel, which never stores none.
        /// </summary>
        private MessageSeverity serverMessageLevel = MessageSeverity.informational;

        public RemoteCommandChannel(
            ILog log,
            ILogger<RemoteCommandChannel> logger,
            IAuthenticator authenticator,
            IHostService hostService,
            ICommandConverter commandConverter,
            ICommandResultConverter resultConverter,
            IAgentConfiguration agentConfiguration,
            IServiceEndpoints serviceEndpoints)
        {
            this.log = log;
            this.logger = logger;
            this.authenticator = authenticator;
            this.commandConverter = commandConverter;
            this.resultConverter = resultConverter;
            this.agentConfiguration = agentConfiguration;
            this.serviceEndpoints = serviceEndpoints;
            this.hostService = hostService;
            // The exponent starts at 1, so the first retry waits 2 seconds, not 1.
            this.longRetrypolicy = Policy
                .Handle<Exception>(ExceptionHandler)
                .WaitAndRetryAsync(10,
                    attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt)),
                    RetryHandlerAsync);
            
            this.networkShortRetrypolicy = Policy
                .Handle<Exception>(NetworkOnlyExceptionHandler)
                .WaitAndRetryAsync(5,
                    attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt)),
                    RetryHandlerAsync); // Delay time in second
        }

        /// <summary>
        /// Returns null when every attempt fails, because ExecuteAndCaptureAsync keeps the last
        /// exception instead of throwing it; callers must handle a null result.
        /// </summary>
        public async Task<AgentSettings> UpdateAgentDetailsAsync(CancellationToken cancellationToken)
        {
            // The token passed to ExecuteAndCaptureAsync comes back as stopToken, so a cancelled
            // caller stops at the start of the next attempt; TaskCanceledException is never
            // retried.
            var result = await this.longRetrypolicy.ExecuteAndCaptureAsync(async stopToken =>
            {
                return await this.HandleErrorAsync(async () =>
                {
                    stopToken.ThrowIfCancellationRequested();

                    var request = await this.CreateRequestAsync("setAgentInfo");
                    var hostInfo = await this.hostService.GetInfoAsync();

                    var agentInfo = new AgentInfo
                    {
                        version = this.agentConfiguration.AgentVersion,
                        hostInfo = hostInfo,
                    };

                    this
                        .log
                        .Info(
                            $"Channel: Updating agent info Version: {agentInfo.version} Host: {agentInfo.hostInfo?.hostName} Domain: {agentInfo.hostInfo?.domainName}");

                    var agentSettings = await request
                        .PostJsonAsync(new { agentInfo = agentInfo })
                        .ReceiveJson<AgentSettings>();

                    this
                        .log
                        .Info(
                            $"Channel: Agent info updated. Server msg level: {agentSettings?.loggingSettings?.serverLevel}");

                    return agentSettings;
                });
            }, cancellationToken);

            // The server level is applied only when settings actually arrived, so a failed call
            // keeps the current level.
            if (result.Result?.loggingSettings != null)
            {
                this.UpdateLogLevel(result.Result.loggingSettings.serverLevel, "AgentSettings");
            }

            if (result.Outcome == OutcomeType.Failure)
            {
                this.log.Warn("Channel: Agent info has not been sent. " + result.FinalException?.Message);
            }

            return result.Result;
        }

        /// <summary>
        /// Unlike UpdateAgentDetailsAsync, this throws once the short policy gives up, so a poll
        /// failure reaches the caller.
        /// </summary>
        public async Task<Command> GetCommandAsync(int longPollInterval = 0, CancellationToken cancellationToken = default)
        {
            return await this
                .networkShortRetrypolicy
                .ExecuteAsync<Command>(async () => await this.HandleErrorAsync(async () =>
                    {
                        var request = await this
                            .CreateRequestAsync($"getCommand(longPollInterval={longPollInterval})");

                        var agentCommand = await request.GetJsonAsync<Models.Guardian.AgentCommand>(cancellationToken);

                        // A null command leaves the message level unchanged but is still passed to
                        // the converter.
                        if (agentCommand != null)
                        {
                            this.UpdateLogLevel(agentCommand.messageLogLevel, agentCommand.name);
                        }

                        return await this.commandConverter.CreateCommandAsync(agentCommand);
                    })
                );
        }

        /// <summary>
        /// Failures other than network ones are not retried and propagate to the caller.
        /// </summary>
        public async Task StartCommandAsync(IWorkflowContext context)
        {
            await this.networkShortRetrypolicy.ExecuteAsync(() => this.HandleErrorAsync(async () =>
            {
                this.log.Info($"Channel: Starting command {context.Id}. Name: {context.Name}");

                var request = await this.CreateRequestAsync("startCommand");
                await request
                    .PostJsonAsync(new { taskId = context.Id })
                    .ReceiveJson<ValueResponse<Models.Guardian.TaskState>>();

                this.log.Info($"Channel: Started command {context.Id}. Name: {context.Name}");
            }));
        }

        /// <summary>
        /// Uses the long policy because losing a completion matters more than delay; the final
        /// failure is only logged as a warning, so the caller never sees it.
        /// </summary>
        public async Task CompleteCommandAsync(IWorkflowContext context, IEnumerable<ActionResult> results)
        {
            // The result is converted inside the retried lambda, so a converter exception is also
            // filtered by ExceptionHandler and logged by HandleErrorAsync.
            var result = await this.longRetrypolicy.ExecuteAndCaptureAsync(() => this.HandleErrorAsync(async () =>
            {
                this.log.Info($"Channel: Completing command {context.Id}. Name: {context.Name}");

                Models.Guardian.AgentCommandResult representation = await this
                    .resultConverter
                    .CreateResultAsync(context, results);

                var request = await this.CreateRequestAsync("completeCommand");
                var response = await request.PostJsonAsync(new { result = representation });

                this.log.Info($"Channel: Completed command {context.Id}. Name: {context.Name}"); 
            }));
            if (result.Outcome == OutcomeType.Failure)
            {
                this.log.Warn($"Channel: Command wasn't completed. Id: {context.Id}. Name: {context.Name}");
            }
        }

        /// <summary>
        /// Reports a failed command through the same completeCommand endpoint, with a result built
        /// from the exception instead of action results.
        /// </summary>
        public async Task FailCommandAsync(IWorkflowContext context, Exception error)
        {
            var result = await this.longRetrypolicy.ExecuteAndCaptureAsync(() => this.HandleErrorAsync(async () =>
            {
                // A null context ends the attempt as a success, so nothing is posted and no
                // warning is logged.
                if (context == null) return;

                this.log.Info($"Channel: Completing failed command {context.Id}. Name: {context.Name}");

                Models.Guardian.AgentCommandResult representation = await this.resultConverter.CreateResultAsync(context, error);

                var request = await this.CreateRequestAsync("completeCommand");
                var response = await request.PostJsonAsync(new { result = representation });

                this.log.Info(
                    $"Channel: Completed failed command {context.Id}. Name: {context.Name}"); 
            }));
            if (result.Outcome == OutcomeType.Failure)
            {
                this.log.Warn($"Channel: Failed command wasn't completed. Id: {context.Id}. Name: {context.Name}");
            }
        }

        /// <summary>
        /// The service can hold the request open for up to longPollInterval; when except is given,
        /// it is added to the call as an extra argument.
        /// </summary>
        public async Task<OperationState> GetCommandStateAsync(IWorkflowContext context, OperationState? except = null, int longPollInterval = 0, CancellationToken cancellationToken = default)
        {
            return await this.networkShortRetrypolicy.ExecuteAsync(
                () => this.HandleErrorAsync(async () =>
                {
                    // For a state S, the URL segment becomes
                    // getCommandState(id='…',longPollInterval=N,except='S'); without it, nothing
                    // is appended.
                    var exceptParam = except.HasValue ? $",except='{except}'" : "";
                    var request = await this
                        .CreateRequestAsync($"getCommandState(id='{context.Id}',longPollInterval={longPollInterval}{exceptParam})");
                    var response = await request.GetJsonAsync<ValueResponse<Models.Guardian.TaskState>>(cancellationToken);
                    // A missing response maps to None rather than throwing.
                    if (response == null)
                    {
                        return OperationState.None;
                    }

                    // TaskState and OperationState list the service's task states in the same order.
                    return (OperationState)response.Value;
                }));
        }

        /// <summary>
        /// Sends a message only when its severity reaches the server level; a send failure is
        /// swallowed after retries.
        /// </summary>
        public async Task ReportMessageAsync(IWorkflowContext context, string message, Severity severity)
        {
            // Empty ids or messages are logged and dropped before any severity check or network
            // call.
            if (string.IsNullOrEmpty(context.Id) || string.IsNullOrEmpty(message))
            {
                this.log.Info($"Channel: Operation id or message is empty '{context.Id}': '{message}'");
                return;
            }

            var msgSeverity = severity.Convert();
            // The check compares enum values, so a message is sent only when its converted
            // severity is not none and not below the current server level.
            if (this.serverMessageLevel == MessageSeverity.none
                || msgSeverity == MessageSeverity.none
                || msgSeverity < this.serverMessageLevel)
            {
                this.log.Debug($"Channel: Supressing message {message}. Severity: {severity} Server level: {this.serverMessageLevel}");
                return;
            }

            // We should not fail if message is not sent
            await this.networkShortRetrypolicy.ExecuteAndCaptureAsync(() => this.HandleErrorAsync(async () =>
            {
                this.log.Info($"Channel: Sending message {message}. Severity: {severity}");

                var request = await this.CreateRequestAsync("reportCommandMessage");
                await request.PostJsonAsync(new
                {
                    taskId = context.Id, 
                    message = message,
                    messageSeverity = msgSeverity
                });
            }));
        }

        /// <summary>
        /// Returns only the values whose key matches the requested name, compared
        /// case-insensitively; other names in the response are discarded.
        /// </summary>
        public async Task<string[]> ResolveDnsAsync(string name, ipAddressType type)
        {
            return await this.networkShortRetrypolicy.ExecuteAsync(() => this.HandleErrorAsync(async () =>
            {
                this.log.Info($"Channel: Resolving DNS name {name}");

                // The enum's text is split on '|', each part trimmed and joined with commas to
                // form the resolveType value.
                var typeStr = String.Join(",", type.ToString().Split('|').Select(x => x.Trim()));
                var request = await this
                    .CreateRequestAsync("resolveDns");
                var response = await request.PostJsonAsync(new { names = new[] { name }, resolveType = typeStr }).ReceiveJson<ValueResponse<KeyValueItem[]>>();
                return response.Value.Where(x => string.Compare(name, x.name, true) == 0).Select(x => x.value).ToArray();
            }));
        }

        /// <summary>
        /// Builds its own policy with a fixed 3 second delay between up to 5 network-only retries;
        /// any remaining failure is thrown to the caller.
        /// </summary>
        public async Task StopAgentAsync(string taskId, string reason)
        {
            var retrypolicy = Policy
                .Handle<Exception>(this.NetworkOnlyExceptionHandler)
                .WaitAndRetryAsync(5,
                    attempt => TimeSpan.FromSeconds(3),
                    this.RetryHandlerAsync); // Delay time in second

            await retrypolicy.ExecuteAsync(() => this.HandleErrorAsync(async () =>
            {
                this.log.Info("Channel: Stopping last agent task");
                var request = await this.CreateRequestAsync("stopAgent");
                await request
                    .PostJsonAsync(new { taskId = taskId, reason = reason })
                    .ReceiveJson<ValueResponse<Models.Guardian.TaskState>>();
            })); // Ignoring result
        }

        /// <summary>
        /// Every request gets a fresh token from the authenticator, so a reset done after a 403
        /// takes effect on the next attempt.
        /// </summary>
        private async Task<IFlurlRequest> CreateRequestAsync(string relativeUrl)
        {
            // For an agent id X, this yields v0/configuration/agents/X/<relativeUrl>; without an
            // id, the segment "self" is used.
            var url = Url.Combine("v0/configuration/agents", this.agentConfiguration.Id ?? "self", relativeUrl);
            IFlurlRequest request = await this.serviceEndpoints.CreateRequestAsync(url);

            var token = await authenticator.GetTokenAsync();
            return request.WithOAuthBearerToken(token);
        }

        /// <summary>
        /// Logs a structured event with the HTTP status, or the exception's HResult when there is
        /// no status, and then the error response body.
        /// </summary>
        private async Task HandleErrorAsync(Exception ex)
        {
            // Resetting on 403 comes before the policy decides on a retry, so a relayed 403 retry
            // runs with new credentials.
            if (ex.CheckCode(HttpStatusCode.Forbidden))
            {
                await this.authenticator.ResetAsync();
            }

            this.logger.LogError(
                Events.RemoteChannelFailed,
                EventLogMessages.RemoteChannelFailed,
                ex.GetStatusCode() ?? ex.HResult,
                ex.Message);
            await log.LogErrorResponseContentAsync(ex);
        }

        /// <summary>
        /// Rethrows with `throw;` after logging, so the retry policy receives the original
        /// exception and stack for its filter.
        /// </summary>
        private async Task<T> HandleErrorAsync<T>(Func<Task<T>> action)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                this.log.Info("Failed to perform request", ex);
                await this.HandleErrorAsync(ex);
                throw;
            }
        }

        /// <summary>
        /// Adapts actions that return nothing to the generic wrapper by returning a dummy null.
        /// </summary>
        private async Task HandleErrorAsync(Func<Task> action)
        {
            await this.HandleErrorAsync<object>(async () =>
            {
                await action();
                return null;
            });
        }

        /// <summary>
        /// Filter for the long policy: it retries 401, retries 404/403 only when they came from the
        /// relay rather than the server, and otherwise falls back to the network-only rules.
        /// </summary>
        private bool ExceptionHandler(Exception ex)
        {
            // Cancellation is never retried, so a cancelled token ends the policy at once.
            if (ex is TaskCanceledException) return false;

            var code = ex.GetStatusCode() ?? ex.HResult;
            this.log.Info($"Channel: Checking retry condition. Code: {code} Type: {ex.GetType().FullName} Inner type: {ex.InnerException?.GetType()?.FullName} Message: {ex.Message}");

            if (code == (int)HttpStatusCode.Unauthorized)
            {
                this.log.Info($"Channel: Retrying code: {code}");
                return true;
            }

            // Example: a 404 returned by the server itself (marked by the relay header) is not
            // retried here and falls through to the network check, which rejects it.
            if (code == (int)HttpStatusCode.NotFound || code == (int)HttpStatusCode.Forbidden)
            {
                if (IsRelayException(ex))
                {
                    this.log.Info($"Channel: Retrying relay code: {code}");
                    return true;
                }
            }

            // Check socket code
            return NetworkOnlyExceptionHandler(ex);
        }

        /// <summary>
        /// Filter for the short policy and fallback of ExceptionHandler; for example 503 is
        /// retried, 500 is not.
        /// </summary>
        private bool NetworkOnlyExceptionHandler(Exception ex)
        {
            // Searches the inner-exception chain, so a socket failure wrapped by Flurl or
            // HttpClient still counts.
            var socketError = ex.FindInnerException<SocketException>();
            if (socketError != null)
            {
                this.log.Info(
                    $"Channel: Retrying socket error. Codes: {socketError.SocketErrorCode} {socketError.NativeErrorCode} {socketError.ErrorCode} Message: {socketError.Message}");
                return true;
            }

            var code = ex.GetStatusCode() ?? ex.HResult;
            this.log.Info($"Channel: Checking retry condition. Code: {code} Type: {ex.GetType().FullName} Inner type: {ex.InnerException?.GetType()?.FullName} Message: {ex.Message}");
            if (code is (int)HttpStatusCode.GatewayTimeout or (int)HttpStatusCode.BadGateway or (int)HttpStatusCode.ServiceUnavailable)
            {
                this.log.Info($"Channel: Retrying code: {code}");
                return true;
            }

            this.log.Info("Channel: No retry");
            return false;
        }

        /// <summary>
        /// Tells whether a relayed failure came from the relay rather than from the server; without
        /// a relay, or for non-Flurl exceptions, the answer is false.
        /// </summary>
        private bool IsRelayException(Exception exception)
        {
            if (this.serviceEndpoints.IsRelayed)
            {
                var flurlException = exception as FlurlHttpException;
                if (flurlException != null)
                {
                    var headers = flurlException?.Call?.HttpResponseMessage?.Headers;
                    // A response with no headers is taken to come from the relay, not the server.
                    if (headers == null) return true; // No headers. Relay does not response
                    if (headers.Contains("X-Through-Daltator-Relay")) return false; // Response from the server

                    // Otherwise it counts as a relay response when no Via entry shows a host
                    // containing ".servicebus."; a missing Via header also counts.
                    var viaHeaders = headers.Via;
                    return viaHeaders == null || !viaHeaders.Any(x => x.ReceivedBy.Contains(".servicebus.",
                        StringComparison.InvariantCultureIgnoreCase));
                }
            }
            return false;
        }

        /// <summary>
        /// Runs before each retry of every policy; resetting the endpoints lets the next
        /// CreateRequestAsync build a request from fresh endpoint state.
        /// </summary>
        private async Task RetryHandlerAsync(Exception ex, TimeSpan span)
        {
            this.log.Info($"Channel: Retrying remote call in {span}", ex);
            await this.serviceEndpoints.ResetAsync();
        }

        /// <summary>
        /// Called from agent settings and fetched commands; source names the origin only for the
        /// log line.
        /// </summary>
        private void UpdateLogLevel(MessageSeverity level, string source)
        {
            // A server level of none is stored as critical, so only the most severe messages get
            // through instead of none being stored.
            var newLevel = level == MessageSeverity.none ? MessageSeverity.critical : level;
            if (this.serverMessageLevel != newLevel)
            {
                this.log.Info($"Channel: message level '{this.serverMessageLevel}' updated to '{newLevel}' Source: {source}");
                this.serverMessageLevel = newLevel;
            }
        }
    }
}
