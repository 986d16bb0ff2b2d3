/*
 * Sends alert and test messages to a Teams channel and turns attachments into channel files or
 * inline HTML first. A default configuration is built once from the connector settings. Any call
 * with team, channel or other extra settings gets a separate configuration built from a merged
 * copy of those settings. Each send builds a formatter for the chosen configuration, formats the
 * message, and posts it to the channel's messages collection. Attachments sent as links, and
 * non-HTML attachments meant for the body, are uploaded to the channel's files folder through
 * IDriveItems and replaced by link attachments.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Alerting.Contracts.Exceptions;
using Cyverex.ServiceManager.Alerting.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;
using Cyverex.ServiceManager.Office365.Contracts.Models.Mail;
using Cyverex.ServiceManager.Office365.Contracts.Models.OneDrive;
using Cyverex.ServiceManager.Office365.Teams.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;
using PreMailer.Net;
using ISchema = Cyverex.ServiceManager.Schema.Contracts.Models.GraphObject;
using Task = System.Threading.Tasks.Task;
using Cyverex.ServiceManager.Provider.Contracts.Requests;

namespace Cyverex.ServiceManager.Alerting.Teams
{
    public class TeamsConnector : ITeamsConnector
    {
        private readonly ILog logger;
        private readonly IDriveItems driveItems;
        private readonly IRequestService requestService;
        private readonly ITeamsConnectorConfig defaultConfig;
        /// <summary>
        /// The typed view of the settings, used as the base that per-call overrides are merged
        /// into.
        /// </summary>
        private readonly teamsConnector settings;
        private readonly IFactory<ITeamsConnectorConfig> configFactory;
        private readonly IFactory<ITeamsFormatter> formatterFactory;

        public TeamsConnector(ILog logger, IRequestService requestService, IDriveItems driveItems, 
            IFactory<ITeamsConnectorConfig> configFactory, IFactory<ITeamsFormatter> formatterFactory,
            ISchema settings)
        {
            this.logger = logger;
            this.requestService = requestService;
            this.formatterFactory = formatterFactory;
            this.driveItems = driveItems; 
            this.settings = settings.ToDerivedType<teamsConnector>();
            this.configFactory = configFactory;
            // Built from the raw settings object, so IsInited, InitAsync, ConfigureAsync and the
            // Forbidden handling all act on this default and never on a per-call configuration.
            defaultConfig = configFactory.CreateInstance(settings);
        }

        public alertConnector Settings => settings;

        public bool IsInited()
        {
            return defaultConfig.Initialized;
        }

        public Task<bool> InitAsync()
        {
            return defaultConfig.InitAsync();
        }

        public async Task TestAsync(bool sendMessage, ISchema extraSettings = null)
        {
            // forceCheck is true here, so the configuration is checked even when it is already
            // initialized.
            var connectorConfig = await GetConfigAsync(extraSettings, true);

            // With sendMessage false the call only validates the configuration.
            if (!sendMessage)
                return;

            var formatter = formatterFactory.CreateInstance(connectorConfig);

            var newMessage =
                await formatter.FormatMessageAsync(Messages.Alerting_TestTitle,
                    string.Format(Messages.Alerting_TestDescription, settings.GetName()),
                    importance.normal, null, null);

            try
            {
                await requestService.CreateAsync(GraphPath.Build(connectorConfig.Channel.GetObjectPath(),
                    "messages"), newMessage);
                logger.Info("Teams alert was sent. " + newMessage.subject);
            }
            catch(StatusCodeException e) when (e.StatusCode == HttpStatusCode.Forbidden)
            {
                // A Forbidden reply is enriched with the team name and the service account
                // identity; without a service account the original exception is rethrown.
                var serviceAccount = await defaultConfig.GetServiceAccountAsync();

                if(serviceAccount == null)
                    throw;

                // The account is named by its userPrincipalName, falling back to its object name.
                throw new TeamsSendForbiddenException(defaultConfig.Team?.GetObjectName(), serviceAccount.Get<string>("userPrincipalName") ?? serviceAccount.GetObjectName(), e);                
            }
        }


        public async Task ConfigureAsync()
        {
            await defaultConfig.AutoConfigureAsync();
        }

        public async Task SendMessageAsync(string subject, string body, IEnumerable<mention> mentions,
            IEnumerable<attachment> attachments, string team, string channel)
        {
            teamsConnector extraSettings = null;

            // Override settings are created only when team or channel is non-empty, so blank
            // values keep the default channel and reuse the default configuration.
            if (!string.IsNullOrEmpty(team) || !string.IsNullOrEmpty(channel))
            {
                extraSettings = new teamsConnector();

                if (!string.IsNullOrEmpty(channel))
                    extraSettings.channel = channel;
                if (!string.IsNullOrEmpty(team))
                    extraSettings.team = team;
            }

            var connectorConfig = await GetConfigAsync(extraSettings, false);

            attachments = await PrepareAttachmentsAsync(connectorConfig, attachments);

            var formatter = formatterFactory.CreateInstance(connectorConfig);

            var message = await formatter.FormatMessageAsync(subject, body, importance.normal, mentions, attachments);

            try
            {
                await requestService.CreateAsync(GraphPath.Build(connectorConfig.Channel.GetObjectPath(), "messages"), message);
            }
            catch (Exception e)
            {
                logger.Info("Failed to send teams message: " + e.Message);
                throw;
            }

            logger.Info("Teams message was created. " + message.subject);
        }

        /// <summary>
        /// Takes body before subject, unlike the other overload, and returns the settings of the
        /// configuration actually used, which includes any merged extras.
        /// </summary>
        public async Task<ISchema> SendMessageAsync(string body, string subject, severity severity, ISchema extraSettings = null)
        {
            var connectorConfig = await GetConfigAsync(extraSettings, false);

            var formatter = formatterFactory.CreateInstance(connectorConfig);

            var importance = severity.ToImportance();

            var message = await formatter.FormatMessageAsync(subject, body, importance, null, null);

            await requestService.CreateAsync(GraphPath.Build(connectorConfig.Channel.GetObjectPath(), "messages"), message);

            logger.Info("Teams message was sent. " + message.subject);

            return connectorConfig.Settings;
        }

        public async Task<IEnumerable<attachment>> PrepareAttachmentsAsync(ITeamsConnectorConfig connectorConfig, IEnumerable<attachment> attachments)
        {
            // Null or empty input is returned as is rather than as an empty list.
            if (attachments == null || !attachments.Any())
                return attachments;

            var transformed = new List<attachment>();

            foreach (var attach in attachments)
            {
                // HTML is recognized by the exact content type text/html or a case-insensitive
                // .html name suffix.
                var isHtml = string.Equals(attach.contentType, "text/html") || attach.name.EndsWith(".html", StringComparison.OrdinalIgnoreCase);

                logger.Info($"Processing teams attachment {attach.name}:{attach.contentType} Method: ");

                // Link attachments and non-HTML body attachments are uploaded; HTML body
                // attachments are handled below instead.
                if (attach.method == attachmentMethod.attachAsLink || (attach.method == attachmentMethod.embedInBody && !isHtml))
                {
                    var driveFolder = GraphPath.Build(connectorConfig.Channel.GetObjectPath(), "filesFolder");

                    BaseItem newFile = null;

                    // contentLocation wins over content when both are set.
                    if (attach.contentLocation != null)
                    {
                        newFile = await driveItems.UploadFileAsync(driveFolder, attach.name, attach.contentLocation);
                    }
                    else if (attach.content != null)
                    {
                        newFile = await driveItems.UploadFileAsync(driveFolder, attach.name, attach.content);
                    }

                    // If nothing was uploaded, the original attachment falls through and is added
                    // unchanged.
                    if (newFile != null)
                    {
                        logger.Info("Attachment " + newFile.name + " was uploaded. Url: " + newFile.webUrl);


                        var webUrl = newFile.webUrl;

                        var ext = Path.GetExtension(newFile.name);

                        // When the web URL does not end with the file extension, it is rewritten
                        // so that it does.
                        if(!webUrl.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                        {
                            var uri = new Flurl.Url(webUrl);

                            var fileQueryParam = uri.QueryParams.FirstOrDefault(q => q.Name.Equals("file", StringComparison.OrdinalIgnoreCase));

                            // A file query parameter is removed and re-added so it becomes the
                            // last parameter, making the URL end with its value.
                            if (fileQueryParam.Name != null)
                            {
                                webUrl = uri.RemoveQueryParams(fileQueryParam.Name)
                                    .SetQueryParam(fileQueryParam.Name, fileQueryParam.Value)
                                    .ToString();
                            }
                            else
                            {
                                // Otherwise everything after the last occurrence of the extension
                                // is cut, e.g. ".../Doc.xlsx?web=1" becomes ".../Doc.xlsx".
                                var index = webUrl.LastIndexOf(ext);
                                if(index != - 1)
                                {
                                    webUrl = webUrl.Remove(index + ext.Length);
                                }
                            }

                            logger.Warn("Updating One Drive url: " + webUrl);
                        }

                        // The id is the text between the first pair of braces in the eTag, e.g.
                        // "{ABC-1},2" gives "ABC-1"; an eTag without braces gives null.
                        transformed.Add(new attachment()
                        {
                            contentLocation = webUrl,
                            name = newFile.name,
                            method = attachmentMethod.attachAsLink,
                            id = newFile.eTag.Split('{', '}').Skip(1).FirstOrDefault()
                        });
                        continue;
                    }
                }
                else if (attach.method == attachmentMethod.embedInBody && attach.contentLocation != null && attach.content == null)
                {
                    // Only HTML body attachments that have a location but no content reach here;
                    // the source is opened the same way DriveItems opens upload sources.
                    Stream stream = null;
                    if (Path.IsPathFullyQualified(attach.contentLocation) || File.Exists(attach.contentLocation))
                        stream = new FileStream(attach.contentLocation, FileMode.Open, FileAccess.Read);
                    else
                    {
                        var data = await requestService.GetStreamAsync(attach.contentLocation, readOnly: true);
                        stream = data.Content;
                    }

                    using (stream)
                    {
                        using var mailer = new PreMailer.Net.PreMailer(stream);

                        // Stylesheet rules are moved into inline styles, and the resulting HTML is
                        // stored back into the caller's attachment object as bytes.
                        var result = mailer.MoveCssInline(true);
                        attach.content = System.Text.Encoding.Default.GetBytes(result.Html);
                    }
                }

                transformed.Add(attach);
            }

            return transformed;
        }

        private async Task<ITeamsConnectorConfig> GetConfigAsync(ISchema extraSettings, bool forceCheck)
        {
            var connectorConfig = defaultConfig;

            if (extraSettings != null)
            {
                // The settings are cloned before merging so overrides never change the stored
                // settings or the default configuration.
                var currentSettings = settings.Clone<teamsConnector>();

                currentSettings.Merge(extraSettings);

                connectorConfig = configFactory.CreateInstance(currentSettings);
            }

            // A configuration is checked when the caller forces it or when it is not yet
            // initialized, which is always the case for a freshly built override configuration
            // unless the factory initializes it.
            if (forceCheck || !connectorConfig.Initialized)
            {
                await connectorConfig.CheckAsync();
            }

            return connectorConfig;
        }
    }
}
