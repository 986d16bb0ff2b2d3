/*
 * Sends e-mail alerts over SMTP using connection settings taken from the connector's stored
 * settings, optionally overlaid per call. A default configuration is built once in the constructor
 * and serves every call that carries no overrides. When overrides are given, GetConfigAsync merges
 * them into a clone of the settings and builds a fresh configuration for that call. Each send path
 * resolves a configuration and then passes its server, port, SSL flag, timeout, credential, sender
 * and recipients to the injected message client. InitAsync, IsInited and ConfigureAsync all act on
 * the default configuration only.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using log4net;

namespace Cyverex.ServiceManager.Alerting
{
    public class SmtpConnector : IMailConnector
    {
        private readonly ILog logger;
        private readonly ISmtpMessageClient smtpClient;
        /// <summary>
        /// Built once from the connector settings; its Initialized state persists across calls, so
        /// a default configuration that has been checked once is not checked again by ordinary
        /// sends.
        /// </summary>
        private readonly ISmtpConnectorConfig defaultConfig;
        private readonly IFactory<ISmtpConnectorConfig> configFactory;
        /// <summary>
        /// Typed copy of the connector settings; GetConfigAsync clones it before merging overrides,
        /// so per-call overrides do not change it.
        /// </summary>
        private readonly smtpConnector settings;

        public SmtpConnector(ILog logger, ISmtpMessageClient mailMessageClient, IFactory<ISmtpConnectorConfig> configFactory, GraphObject settings)
        {
            this.logger = logger;
            smtpClient = mailMessageClient;
            this.settings = settings.ToDerivedType<smtpConnector>();
            this.configFactory = configFactory;
            // The default configuration is built from the GraphObject as passed in, not from the
            // converted copy stored above.
            defaultConfig = configFactory.CreateInstance(settings);
        }

        public alertConnector Settings => settings;

        public Task<bool> InitAsync()
        {
            return defaultConfig.InitAsync();
        }

        public bool IsInited()
        {
            return defaultConfig.Initialized;
        }

        public async Task TestAsync(bool sendMessage, GraphObject extraSettings = null)
        {
            // forceCheck makes the test run CheckAsync even when the configuration already reports
            // itself initialized.
            var config = await GetConfigAsync(extraSettings, forceCheck: true);

            // Rejects a missing recipient list, or any single invalid address, before any network
            // attempt is made.
            if ((config.Recipients == null) || config.Recipients.Any(a => !MailConnector.IsValidBasicEmail(a)))
                throw new BadRequestException(Errors.Alerting_MailChannelRecipientsInvalid);

            if (sendMessage)
            {
                try
                {
                    await smtpClient.SendAsync(
                        config.Server,
                        config.Port, 
                        config.UseSSL, 
                        config.Timeout, 
                        config.Credential, 
                        config.Sender, 
                        config.Recipients, 
                        Messages.Alerting_TestTitle, 
                        string.Format(Messages.Alerting_TestDescription, settings.GetName()),
                        Array.Empty<attachment>(),
                        severity.informational);
                }
                catch (Exception ex)
                {
                    // Any failure from the client becomes a BadRequestException that carries the
                    // original exception text in its message.
                    throw new BadRequestException(string.Format(Errors.Alerting_TestEmailFailed, ex.Message));
                }

                logger.Info($"SMTP test message was sent.");
            }            
        }

        public async Task<GraphObject> SendMessageAsync(string body, string subject, severity severity, GraphObject extraSettings = null)
        {
            var config = await GetConfigAsync(extraSettings);

            await smtpClient.SendAsync(
                config.Server,
                config.Port,
                config.UseSSL,
                config.Timeout,
                config.Credential,
                config.Sender,
                config.Recipients,
                subject,
                body,
                Array.Empty<attachment>(),
                severity);

            logger.Info($"SMTP mail was sent. {subject}");

            // Returns the settings of the configuration actually used, so callers see the result
            // of any merged overrides.
            return config.Settings;
        }

        public async Task SendMessageAsync(string senderAddress, string[] recipients, string subject, string body, attachment[] attachments)
        {
            smtpConnector config = null;

            // An override object is built only when a sender or a non-empty recipient list is
            // supplied. Otherwise config stays null and the default configuration is used. For
            // example, a sender alone keeps the recipients from the connector settings.
            if (!string.IsNullOrEmpty(senderAddress) || (recipients != null && recipients.Any()))
            {
                config = new smtpConnector();

                if (!string.IsNullOrEmpty(senderAddress))
                    config.sender = senderAddress;

                if (recipients != null && recipients.Any())
                    config.recipients = recipients;
            }

            var connectorConfig = await GetConfigAsync(config);

            await smtpClient
                .SendAsync(
                    connectorConfig.Server,
                    connectorConfig.Port,
                    connectorConfig.UseSSL,
                    connectorConfig.Timeout,
                    connectorConfig.Credential,
                    connectorConfig.Sender,
                    connectorConfig.Recipients,
                    subject,
                    body,
                    attachments,
                    severity.informational);
        }

        public Task ConfigureAsync()
        {
            return defaultConfig.AutoConfigureAsync();
        }

        /// <summary>
        /// Resolves the configuration for one send: the shared default when there are no overrides,
        /// otherwise a new instance built from the merged clone. That instance is not cached, so it
        /// is rebuilt on every call that has overrides.
        /// </summary>
        private async Task<ISmtpConnectorConfig> GetConfigAsync(GraphObject extraSettings, bool forceCheck = false)
        {
            var config = defaultConfig;

            if (extraSettings != null)
            {
                var clone = settings.Clone();

                clone.Merge(extraSettings);

                config = configFactory.CreateInstance(clone);
            }

            // The configuration is checked either when the caller forces it or when it reports
            // itself not initialized.
            if (forceCheck || !config.Initialized)
                await config.CheckAsync();

            return config;
        }
    }
}
