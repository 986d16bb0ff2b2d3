/*
 * Keeps logging settings on managed hosts and presents them on agents. A host created without
 * settings gets the defaults. A host patch that carries settings is validated key by key, merged
 * over the stored settings (or fresh defaults when none are stored) and completed with any missing
 * default keys. After the modify, the patch's logging object is sent to the host's linked agent.
 * For an agent read, PreGetAsync expands the host so that PostGetAsync can copy the host's
 * settings, with defaults filled in, onto the agent and then drop the host again. Any invalid
 * value ends the request with a BadRequestException.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using log4net.Layout;
using log4net.Util;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Agents;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Resources;
using IO = System.IO;

namespace Cyverex.ServiceManager.Agents.Policies
{
    /// <summary>
    /// Logging settings policy controls agent's logging. Specifies default settings if not specified.
    /// Also the policy synchronizes settings between host and agent.
    /// </summary>
    public class AgentLoggingSettingsPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// These are byte limits for maxFileSize: 262144 is 256 × 1024 and 104857600 is 100 × 1024
        /// × 1024, matching log4net's 1024-based KB and MB units.
        /// </summary>
        private const long MIN_SIZE = 262144;      // 256KB
        private const long MAX_SIZE = 104857600;   // 100MB
        /// <summary>
        /// These are inclusive bounds for both maxFileCount and errorsLogsMaxFileCount, checked by
        /// ValidateFileCount.
        /// </summary>
        private const int MIN_COUNT = 1;
        private const int MAX_COUNT = 100;

        /// <summary>
        /// Both entity types are resolved once from the schema, and IsAgentRequest and
        /// IsHostRequest compare each request's EntityType against them.
        /// </summary>
        private readonly IEdmEntityType agentType;
        private readonly IEdmEntityType managedHostType;
        private readonly IRequestService requestService;

        // max file size - 50MB; max file count - 5
        private readonly agentLoggingSettings defaultSettings = CreateDefaultSettings();

        /// <summary>
        /// Registers as a builtin policy under BuiltinPolicyId.AgentLogging and looks up the agent
        /// and managedHost types by name in the default namespace.
        /// </summary>
        public AgentLoggingSettingsPolicy(ILog logger, ISchema schema, IRequestService requestService)
            : base(logger, PolicyType.Builtin, BuiltinPolicyId.AgentLogging)
        {
            this.agentType = schema.GetEntityType($"{Schema.Contracts.Constants.GraphNames.DefaultNamespace}.{nameof(agent)}");
            this.managedHostType = schema.GetEntityType($"{Schema.Contracts.Constants.GraphNames.DefaultNamespace}.{nameof(managedHost)}");
            this.requestService = requestService;
        }


        /// <summary>
        /// Only host creates are changed. An agent create, or a host create that already sets
        /// loggingSettings, passes through unchanged. The shared defaultSettings instance is the
        /// object placed on the item.
        /// </summary>
        public override Task PreCreateAsync(CreateRequest request)
        {
            if (IsHostRequest(request)
                && !request.Item.IsValueSet(nameof(managedHost.loggingSettings)))
            {
                // Set default logging settings for host if not provided.
                request.Item.Set(nameof(managedHost.loggingSettings), defaultSettings);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Turns a partial loggingSettings patch on a host into a complete settings object, so the
        /// store receives every key.
        /// </summary>
        public async override Task PreModifyAsync(ModifyRequest request)
        {
            if (IsHostRequest(request))
            {
                // Only entity updates that actually carry loggingSettings are handled; any other
                // modify request on a host falls through.
                if (request is UpdateEntityRequest patch
                    && patch.Item.IsValueSet(nameof(managedHost.loggingSettings)))
                {
                    var loggingUpdate = (patch.Item.Get(nameof(managedHost.loggingSettings)) as GraphObject);

                    // A loggingSettings value that is not a GraphObject, such as an explicit null,
                    // leaves the patch exactly as sent.
                    if (loggingUpdate == null)
                    {
                        return;
                    }

                    // Default logging settings would be set to the host values, if they were still null.
                    var curLogSettings =
                        (await requestService.GetAsync<managedHost>(request.Path.ToString(true),
                            new string[] { nameof(managedHost.loggingSettings) })).loggingSettings ?? CreateDefaultSettings();

                    // Each incoming key is validated and then written over the stored value. A
                    // BadRequestException from any validator stops the loop before patch.Item is
                    // touched. Keys with no case here, such as level and errorsLogMaxFileSize, are
                    // copied without a check.
                    foreach (var setting in loggingUpdate)
                    {
                        switch (setting.Key)
                        {
                            case nameof(agentLoggingSettings.maxFileSize):
                                ValidateFileSize(setting.Value);
                                break;
                            case nameof(agentLoggingSettings.maxFileCount):
                                ValidateFileCount(setting.Value);
                                break;
                            case nameof(agentLoggingSettings.errorsLogsMaxFileCount):
                                ValidateFileCount(setting.Value);
                                break;
                            case nameof(agentLoggingSettings.logPattern):
                                ValidateLogPattern(setting.Value);
                                break;
                            case nameof(agentLoggingSettings.folderPath):
                                ValidateLogPath(setting.Value);
                                break;
                        }

                        curLogSettings.Set(setting.Key, setting.Value, true);
                    }

                    // FillDefaults adds any keys still missing. For example, an update of
                    // {maxFileCount: 10} over stored settings that lack logPattern gets the
                    // default logPattern while keeping maxFileCount at 10. The merged object then
                    // replaces the partial update in the patch.
                    patch.Item.Set(nameof(managedHost.loggingSettings), FillDefaults(curLogSettings));
                }
            }
        }

        /// <summary>
        /// Runs after a host update that carried loggingSettings and pushes the patch's logging
        /// object to the agent linked to that host.
        /// </summary>
        public async override Task PostModifyAsync(ModifyRequest request)
        {
            if (IsHostRequest(request))
            {
                if (request is UpdateEntityRequest patch
                    && patch.Item.IsValueSet(nameof(managedHost.loggingSettings)))
                {
                    var patchObject = patch.Item;
                    var loggingUpdate = (patchObject.Get(nameof(managedHost.loggingSettings)) as GraphObject);

                    if (loggingUpdate == null)
                    {
                        return;
                    }

                    // Update agent settings
                    string agentId = await requestService.GetPropertyAsync<string>(
                        GraphPath.Build(request.Path.ToString(true), nameof(managedHost.agent)), nameof(agent.id),
                        null, ExecutionFlow.Elevated);

                    // The agent id is read through the host's agent navigation with
                    // ExecutionFlow.Elevated, and no update is sent when that id is empty.
                    if (!agentId.IsEmpty())
                    {
                        // The logging object is sent as an update to the agent path built from
                        // GraphPath.Agents and the agent id.
                        await requestService.UpdateAsync(
                            GraphPath.Build(GraphPath.Agents, agentId), loggingUpdate);
                    }
                }
            }
        }

        /// <summary>
        /// When an agent read will return loggingSettings, the host is added as an expanded
        /// attribute so that PostGetAsync finds the host's settings in the response.
        /// </summary>
        public override Task PreGetAsync(GetObjectRequest request)
        {
            if (IsAgentRequest(request)
                && request.Attributes.IsDefaultOrSelectedAnyOf(nameof(agent.loggingSettings)))
            {
                request.Attributes.AddExpanded(nameof(agent.host));
            }

            return Task.CompletedTask;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (IsAgentRequest(request)
                && request.Attributes.IsDefaultOrSelectedAnyOf(nameof(agent.loggingSettings)))
            {
                // The agent's loggingSettings is replaced by the host's settings with missing keys
                // filled in. With no host, or a host without settings, it becomes defaultSettings.
                var agentObject = request.GetResponse().Item;
                var hostObject = agentObject.Get(nameof(agent.host)) as GraphObject;

                // Return default logging settings in case host is null.
                agentObject.Set(
                    nameof(agent.loggingSettings),
                    FillDefaults(hostObject?.Get(nameof(managedHost.loggingSettings)) as GraphObject));

                // Strip expanded host back
                if (hostObject != null
                    && !request.Attributes.IsOriginallyExpanded(nameof(agent.host)))
                {
                    // The host is removed only when PreGetAsync expanded it and the caller did not
                    // request it.
                    agentObject.Remove(nameof(agent.host));
                }
            }
            else if (IsHostRequest(request)
                && request.Attributes.IsAllOrSelectedAnyOf(nameof(managedHost.loggingSettings)))
            {
                var hostObject = request.GetResponse().Item;

                // For host reads, a missing loggingSettings is reported as the defaults, while a
                // partly filled object is returned as stored.
                if (!hostObject.IsValueSet(nameof(managedHost.loggingSettings)))
                {
                    // Return default logging settings in case host is null.
                    hostObject.Set(nameof(managedHost.loggingSettings), defaultSettings);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the shared defaultSettings when given null. Otherwise it sets each default key
        /// that is not yet set on currentLogging in place and returns that same object, keeping
        /// values already present.
        /// </summary>
        private GraphObject FillDefaults(GraphObject currentLogging)
        {
            if (currentLogging == null)
            {
                return defaultSettings;
            }

            foreach (var default_kvp in defaultSettings)
            {
                if (!currentLogging.IsValueSet(default_kvp.Key))
                {
                    currentLogging.Set(default_kvp.Key, default_kvp.Value);
                }
            }

            return currentLogging;
        }

        #region Setting utilities

        /// <summary>
        /// Checks maxFileSize against the 256KB to 100MB range.
        /// </summary>
        private static void ValidateFileSize(object value)
        {
            ValidateSize(value, Errors.Logging_IncorrectFileSize, MIN_SIZE, MAX_SIZE);
        }

        /// <summary>
        /// Accepts a string with an optional KB, MB or GB suffix. The units are searched in that
        /// order, and the first one found must end the string: "10MB" (index 2, length 4) passes
        /// this step, but "10MBx" fails. log4net's OptionConverter.ToFileSize then converts the
        /// text, with -1 as the fallback for unparsable input. For example, "50MB" becomes 52428800
        /// and passes, while "100KB" becomes 102400 and fails the 262144 minimum.
        /// </summary>
        private static void ValidateSize(object value, string error, long min, long max)
        {
            // Try to parse "KB", "MB", "GB"
            string str = value as string;
            // Non-string values, null included, are rejected before any parsing.
            if (str == null)
            {
                throw new BadRequestException(string.Format(error, min.FormatSize(), max.FormatSize()));
            }

            int i = str.IndexOf("KB");
            if (i == -1)
            {
                i = str.IndexOf("MB");
            }
            if (i == -1)
            {
                i = str.IndexOf("GB");
            }
            if (i != -1 && str.Length > i + 2)
            {
                throw new BadRequestException(string.Format(error, min.FormatSize(), max.FormatSize()));
            }

            long size = (value is string) ? OptionConverter.ToFileSize(value as string, -1) : -1;
            if (size == -1 || size < min || size > max)
            {
                throw new BadRequestException(string.Format(error, min.FormatSize(), max.FormatSize()));
            }
        }

        /// <summary>
        /// Convert.ToInt32 accepts numbers and numeric strings. Only a FormatException is caught,
        /// and it leaves the -1 sentinel for the range check to reject. A null value converts to 0
        /// and fails the minimum of 1.
        /// </summary>
        private static void ValidateFileCount(object value)
        {
            int count = -1;
            try
            {
                count = Convert.ToInt32(value);
            }
            catch (FormatException) { }

            if (count == -1 || count < MIN_COUNT || count > MAX_COUNT)
            {
                throw new BadRequestException(string.Format(Errors.Logging_IncorrectFileCount, MIN_COUNT, MAX_COUNT));
            }
        }

        /// <summary>
        /// Builds a log4net PatternLayout from the value and calls ActivateOptions to parse it. A
        /// non-string value, or any exception during parsing, becomes a BadRequestException
        /// carrying the pattern error.
        /// </summary>
        private static void ValidateLogPattern(object value)
        {
            if (!(value is string))
            {
                throw new BadRequestException(string.Format(Errors.Logging_IncorrectLogPattern));
            }

            try
            {
                PatternLayout testLayout = new PatternLayout() { ConversionPattern = value as string };
                testLayout.IgnoresException = false;
                testLayout.ActivateOptions();
            }
            catch
            {
                throw new BadRequestException(string.Format(Errors.Logging_IncorrectLogPattern));
            }
        }

        /// <summary>
        /// Checks the log folder path after expanding environment variables such as %TEMP%.
        /// </summary>
        private static void ValidateLogPath(object value)
        {
            string str = value as string;
            // 1. Must be not null
            if (!(value is string))
            {
                throw new BadRequestException(Errors.Logging_IncorrectLogPath);
            }

            string pathSubstituted = Environment.ExpandEnvironmentVariables(str);

            string path = pathSubstituted;
            // The root is cut off before the character checks, so "C:\logs" is checked as "logs";
            // otherwise, on Windows, the drive colon would fail the file-name check below.
            if (IO.Path.IsPathRooted(pathSubstituted))
            {
                path = pathSubstituted.Substring(IO.Path.GetPathRoot(pathSubstituted).Length);
            }

            // 2. May not contain invalid path characters
            if (path.IndexOfAny(IO.Path.GetInvalidPathChars()) != -1)
            {
                throw new BadRequestException(Errors.Logging_IncorrectLogPath);
            }

            // Empty entries from doubled or trailing separators are dropped, so "logs//app" yields
            // two parts.
            var parts = path.Split(new char[] { IO.Path.DirectorySeparatorChar, IO.Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            // 3. Any path part may not contain invalid file name characters
            if (parts.Any(p => p.IndexOfAny(IO.Path.GetInvalidFileNameChars()) != -1))
            {
                throw new BadRequestException(Errors.Logging_IncorrectLogPath);
            }

            // 5. Other conventions for OS settable by log4net
            try
            {
                // GetFullPath is called only for the exceptions it can throw, and its result is
                // discarded. A relative path such as the default "logs" resolves without error.
                IO.Path.GetFullPath(pathSubstituted);
            }
            catch (Exception)
            {
                throw new BadRequestException(Errors.Logging_IncorrectLogPath);
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Reference comparison with the types resolved in the constructor.
        /// </summary>
        private bool IsAgentRequest(Request request)
        {
            return request.EntityType == agentType;
        }

        private bool IsHostRequest(Request request)
        {
            return request.EntityType == managedHostType;
        }

        /// <summary>
        /// Builds a new object on each call. The defaultSettings field holds one shared instance,
        /// while PreModifyAsync calls this method for a fresh copy to merge into.
        /// </summary>
        private static agentLoggingSettings CreateDefaultSettings()
        {
            return new agentLoggingSettings()
            {
                folderPath = "logs",
                maxFileSize = "50MB",
                maxFileCount = 5,
                logPattern = "%date{yyyy-MM-dd HH:mm:ss.fff},%level,%property{ctxname},%thread: %message%newline",
                level = logLevel.information,
                errorsLogMaxFileSize = "10MB",
                errorsLogsMaxFileCount = 2
            };
        }

        #endregion
    }
}
