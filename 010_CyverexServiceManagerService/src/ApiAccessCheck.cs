using log4net;
using Microsoft.AspNetCore.Mvc.Filters;
using Cyverex.ServiceManager.Authorization.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Service.Contracts;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Service
{
    /// <summary>
    /// Provides API access control checks based on application state and user permissions.
    /// </summary>
    public class ApiAccessCheck : IApiAccessCheck
    {
        private readonly ILog logger;
        private readonly IApplication application;
        private readonly string[] allowedUsers;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiAccessCheck"/> class.
        /// </summary>
        /// <param name="application">The application instance containing state and configuration.</param>
        /// <param name="logger">The logging service for recording API access attempts.</param>
        public ApiAccessCheck(IApplication application, ILog logger)
        {
            this.logger = logger;
            this.application = application;

            allowedUsers = System.Array.Empty<string>();
        }

        /// <summary>
        /// Checks if the incoming HTTP request should be allowed based on the current application state.
        /// Throws an <see cref="UnavailableException"/> if access should be denied.
        /// </summary>
        /// <param name="actionContext">The action execution context containing request details.</param>
        /// <returns>A completed task if access is allowed; otherwise throws an exception.</returns>
        public Task CheckRequestAsync(ActionExecutingContext actionContext)
        {
            var path = actionContext.HttpContext.Request.Path;
            // The admin and graph paths bypass every state check, so they stay reachable while the
            // service is initializing, in a special mode or failed.
            if (path == "/admin" || path == "/graph")
            {
                return Task.CompletedTask;
            }

            // User may be null for anonymous requests; it is only consulted for the allowed-user
            // override after the state is evaluated.
            var user = actionContext.HttpContext?.User?.GetPrincipalName();
            var state = GetApiState(user);

            if (!state.IsAccessible)
            {
                logger.Debug($"API: rejecting request {path} - {state.Message}");
                // The resource message, followed by any service state message, becomes the
                // exception text, so clients see why the API is unavailable.
                throw state.Message == null ? new UnavailableException() : new UnavailableException(state.Message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets the current API accessibility state without user-specific checks.
        /// </summary>
        /// <returns>The current API state indicating accessibility and version information.</returns>
        public ApiAccessState GetApiState()
        {
            return GetApiState(null);
        }

        /// <summary>
        /// Checks are ordered: Initializing wins over any operating mode, the special modes win
        /// over a failed state, and a failed state without a recorded failure counts as accessible.
        /// </summary>
        private ApiAccessState GetApiState(string user)
        {
            // Appends the current state message on a new line, so "Initializing" with a message
            // "Step 2" yields "Initializing\r\nStep 2".
            string AddStateMessage(string message)
            {
                if (string.IsNullOrEmpty(application.ServiceStateMessage))
                {
                    return message;
                }

                return message + "\r\n" + application.ServiceStateMessage;
            }

            var state = new ApiAccessState()
            {
                State = application.State,
                OperatingMode = application.OperatingMode,
                ServerVersion = application.Version.ToString(),
            };

            if (state.State == ApplicationState.Starting)
            {
                state.Message = AddStateMessage(Resources.Errors.Service_Initializing);
                state.Description = Resources.Errors.Service_InitializingDescription;
            }
            else if (state.OperatingMode == ApplicationOperatingMode.Maintenance)
            {
                state.Message = AddStateMessage(Resources.Errors.Service_MaintenanceModeInProgress);
                state.Description = Resources.Errors.Service_MaintenanceModeInProgressDescription;
            }
            else if (state.OperatingMode == ApplicationOperatingMode.Migration)
            {
                state.Message = AddStateMessage(Resources.Errors.Service_MigrationModeInProgress);
                state.Description = Resources.Errors.Service_MigrationModeInProgressDescription;
            }
            else if (state.OperatingMode == ApplicationOperatingMode.Upgrade)
            {
                state.Message = AddStateMessage(Resources.Messages.Service_ProductUpgrade);
                state.Description = Resources.Errors.Service_UpgradeModeInProgressDescription;
            }
            else if (state.State == ApplicationState.Failed && application.RuntimeFailure != null)
            {
                // Only the failure message is exposed here; no description and no state message
                // are added.
                state.Message = application.RuntimeFailure.Message;
            }
            else
            {
                state.IsAccessible = true;
            }

            // Allowed users override every blocking state, not only Failed, despite the helper's
            // name.
            if (!state.IsAccessible && IsFailedStateAllowedUser(user))
            {
                state.IsAccessible = true;
                logger.Debug("API: api check skipped for user " + user);
            }

            return state;
        }

        private bool IsFailedStateAllowedUser(string name)
        {
            // With the list empty, as the constructor leaves it, no user is ever exempted.
            if (allowedUsers == null || !allowedUsers.Any())
            {
                return false;
            }

            // A "*" entry exempts every caller, including anonymous ones, so it is checked before
            // the null-name test.
            if (allowedUsers.Contains("*"))
            {
                return true;
            }

            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // User names are matched ignoring case.
            return allowedUsers.Contains(name, System.StringComparer.OrdinalIgnoreCase);
        }

    }
}
