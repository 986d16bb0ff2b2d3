using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
namespace Cyverex.ServiceManager.Alerting;

/// <summary>
/// An component for sending messages via mail
/// </summary>
public class MailConnector : IExchangeOnlineConnector, IMailConnector, IAlertingConnector
{
    #region fields

    private readonly log4net.ILog logger;
    private readonly mailConnector settings;
    private readonly IExchangeOnlineClient mailMessageClient;
    private readonly IExchangeOnlineConnectorConfig defaultConfig;
    private readonly Common.Contracts.Dependency.IFactory<IExchangeOnlineConnectorConfig> configFactory;

    #endregion

    #region constructors

    /// <summary>
    /// Constructs a new connector
    /// </summary>
    /// <param name="logger">A logger</param>
    /// <param name="mailMessageClient"></param>
    /// <param name="settings">Connector instance specific settings to load configuration from.</param>
    /// <param name="configFactory"></param>
    public MailConnector(
        log4net.ILog logger,
        IExchangeOnlineClient mailMessageClient,
        Common.Contracts.Dependency.IFactory<IExchangeOnlineConnectorConfig> configFactory,
        GraphObject settings)
    {
        this.logger = logger;
        this.mailMessageClient = mailMessageClient;
        this.settings = settings.ToDerivedType<mailConnector>();
        this.configFactory = configFactory;
        // The default config is built once from the connector settings and reused by every send
        // without overrides.
        this.defaultConfig = configFactory.CreateInstance(settings);
    }
    #endregion

    #region properties

    /// <inheritdoc/>
    public alertConnector Settings => settings;
    #endregion

    #region methods

    /// <inheritdoc/>
    public Task<bool> InitAsync() => defaultConfig.InitAsync();

    /// <inheritdoc/>
    public bool IsInited() => defaultConfig.Initialized;

    /// <inheritdoc/>
    public async Task TestAsync(bool sendMessage, GraphObject? extraSettings = null)
    {
        // Create a new config when extra settings are provided.
        var connectorConfig = await GetConfigAsync(extraSettings, true);

        // Check recipiens
        if (connectorConfig.Recipients == null || connectorConfig.Recipients.Any((a) => !IsValidBasicEmail(a)))
            throw new BadRequestException(Errors.Alerting_MailChannelRecipientsInvalid);

        // Recipients are validated even when no message is sent, so a test without sending still
        // checks the config and the addresses.
        if(sendMessage)
        {
            try
            {
                await mailMessageClient.SendAsync(
                    connectorConfig.Sender,
                    connectorConfig.Recipients,
                    Messages.Alerting_TestTitle,
                    string.Format(
                        Messages.Alerting_TestDescription,
                        settings.GetName()),
                    Array.Empty<Schema.Contracts.Models.Alerting.attachment>(),
                    severity.informational);
            }
            catch(Exception ex)
            {
                // Any send failure is turned into a bad request that carries the original message
                // for the caller.
                throw new BadRequestException(string.Format(
                    Errors.Alerting_TestEmailFailed,
                    ex.Message));
            }

            logger.Info("Exchange Online test message was sent.");
        }
    }

    /// <inheritdoc/>
    public async Task<GraphObject?> SendMessageAsync(
        string body,
        string subject,
        severity severity,
        GraphObject? extraSettings = null)
    {
        // Create a new config when extra settings are provided.
        var connectorConfig = await GetConfigAsync(extraSettings, false);
        try
        {
            await mailMessageClient.SendAsync(
                connectorConfig.Sender,
                connectorConfig.Recipients,
                subject,
                body,
                Array.Empty<Schema.Contracts.Models.Alerting.attachment>(),
                severity);

            // Log information message.
            logger.Info($"Exchange Online mail was sent. {subject}");
        }
        catch (NoMailboxSendFailedException)
        {
            // Without a service account there is nothing more useful to report, so the original
            // exception is rethrown.
            var svcAccount = await connectorConfig.GetServiceAccountAsync();
            if (svcAccount == null)
                throw;

            // A missing mailbox permission is reported as forbidden and names both the sender and
            // the service account lacking access.
            throw new ForbiddenException(
                string.Format(
                    Errors.Alerting_MailboxNoAccess,
                    connectorConfig.Sender?.GetObjectName(),
                    svcAccount),
                ExceptionSource.EXO);
        }

        // Returns the settings of the config actually used, which reflect any merged extra
        // settings.
        return connectorConfig.Settings;
    }

    /// <inheritdoc/>
    public async Task SendMessageAsync(
        string? senderAddress,
        string[] recipients,
        string subject,
        string body,
        Schema.Contracts.Models.Alerting.attachment[] attachments)
    {
        // Check if override sender or recipients is necessary
        mailConnector? overrideSettings = null;
        // An override config is built only when a sender or recipients are given; otherwise the
        // cached default config is reused.
        if(!string.IsNullOrEmpty(senderAddress) || recipients?.Any() == true)
        {
            // The override holds only the given fields; the merge below keeps the stored value for
            // everything else.
            overrideSettings = new mailConnector();
            if (!string.IsNullOrEmpty(senderAddress))
                overrideSettings.sender = senderAddress;
            if (recipients?.Any() == true)
                overrideSettings.recipients = recipients;
        }

        // Create a new config when extra settings are provided.
        var connectorConfig = await GetConfigAsync(overrideSettings, false);

        // Use overridden or default settings to send mails
        await mailMessageClient.SendAsync(
            connectorConfig.Sender,
            connectorConfig.Recipients,
            subject,
            body,
            attachments,
            severity.informational);
    }

    /// <inheritdoc/>
    public Task ConfigureAsync()
    {
        // Configure the connector configuration (permission check and sender)
        return defaultConfig.AutoConfigureAsync();
    }
    #endregion

    #region internals

    /// <summary>
    /// Creates a config that can be used to send mails. Will merge the settings from the connector
    /// and the extraSetting object and create a new <see cref="IExchangeOnlineConnectorConfig"/>. When
    /// no extra settings are provided a cached default config is returned. When forceCheck is true, the
    /// config will be checked.
    /// </summary>
    /// <param name="extraSettings">settings to override.</param>
    /// <param name="forceCheck">true to force a check of the config.</param>
    /// <returns>An instance of <see cref="IExchangeOnlineConnectorConfig"/>.</returns>
    private async Task<IExchangeOnlineConnectorConfig> GetConfigAsync(GraphObject? extraSettings, bool forceCheck)
    {
        // Without extra settings the shared default config is returned and may be checked in
        // place.
        IExchangeOnlineConnectorConfig connectorConfig = defaultConfig;

        // Create a new config when extra settings are provided.
        if (extraSettings is not null)
        {
            // Merge in new settings
            var updatedSettings = settings.Clone<mailConnector>();
            // The stored settings are cloned before merging so the override never changes the
            // connector's own settings.
            updatedSettings.Merge(extraSettings);
            // A config made from overrides is new on every call, so it is never initialized and is
            // always checked before use.
            connectorConfig = configFactory.CreateInstance(updatedSettings);
        }
        
        // Should we force a config check or is it unchecked?
        if (forceCheck || !connectorConfig.Initialized)
            await connectorConfig.CheckAsync();

        // Without forceCheck, an initialized config is returned unchecked.
        return connectorConfig;
    }

    /// <summary>
    /// Checks for basic email pattern.
    /// </summary>
    internal static bool IsValidBasicEmail(string? email) =>
        email is not null
        && email.Length >= 3
        && email.IndexOf('@') >= 0
        && email.IndexOf('@') < (email.Length - 1);
    #endregion
}
