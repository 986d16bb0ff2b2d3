/*
 * Sends alert mail through the connector the server reports as default, either through the
 * Exchange Online client or over SMTP. CheckAsync and SendAsync both resolve that connector first
 * and require its "configured" flag. For connectors of type cyverex.graph.mailConnector, the
 * sender is found by gathering the sender addresses of all enabled mail connectors and asking the
 * identity lookup for the first one that is a user in any tenant. Any other connector type is sent
 * through SMTP, with server settings read from the connector and a password credential from its
 * credentials path. Lookup failures are logged and end in NotFoundException.
 */
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.CredentialsExtensions;
using static Cyverex.ServiceManager.Schema.Contracts.Extensions.GraphExtension;
namespace Cyverex.ServiceManager.Alerting;

/// <summary>
/// A default mail client - can send by default connector.
/// </summary>
public class MailClient : IMailClient
{
    #region fields

    private readonly log4net.ILog logger;
    private readonly IIdentityLookup senderLookup;
    private readonly IRequestService requestService;
    private readonly IExchangeOnlineClient mailMessageClient;
    private readonly ISmtpMessageClient smtpClient;

    #endregion

    #region constructors

    /// <summary>
    /// Constructs a mail client.
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="senderLookup"></param>
    /// <param name="requestService"></param>
    /// <param name="mailMessageClient"></param>
    /// <param name="smtpClient"></param>
    public MailClient(
        log4net.ILog logger,
        IIdentityLookup senderLookup,
        IRequestService requestService,
        IExchangeOnlineClient mailMessageClient,
        ISmtpMessageClient smtpClient)
    {
        this.logger = logger;
        this.senderLookup = senderLookup;
        this.requestService = requestService;
        this.mailMessageClient = mailMessageClient;
        this.smtpClient = smtpClient;
    }

    #endregion

    #region methods

    /// <inheritdoc/>
    public async Task CheckAsync()
    {
        var connector = await FindDefaultConnectorAsync();
        // A missing connector, including one whose lookup threw, and one without configured set to
        // true both end in the same NotFoundException; configured counts as false when absent.
        if(connector is null || !connector.Get<bool>("configured", false))
            throw new NotFoundException(Errors.Alerts_UnableSendMail);

        // The type name is compared ignoring case. CheckAsync only proves a sender can be
        // resolved; it sends nothing.
        if(connector.GetObjectType().Equals("cyverex.graph.mailConnector", StringComparison.OrdinalIgnoreCase))
            await FindSenderAsync();
    }

    /// <inheritdoc/>
    public async Task SendAsync(string[] recipients, string subject, string body, attachment[] attachments)
    {
        var connector = await FindDefaultConnectorAsync();
        if(connector is null || !connector.Get<bool>("configured", false))
            throw new NotFoundException(Errors.Alerts_UnableSendMail);

        if(connector.GetObjectType().Equals("cyverex.graph.mailConnector", StringComparison.OrdinalIgnoreCase))
        {
            var sender = await FindSenderAsync();
            // On this path the resolved user object is the sender and every message goes out with
            // informational severity.
            await mailMessageClient.SendAsync(sender, recipients, subject, body, attachments, severity.informational);
        }
        else
        {
            // Any connector that is not of the mail connector type is converted to smtpConnector
            // without a further type check.
            var smtp = connector.ToDerivedType<smtpConnector>();
            // The credential is read from the connector's "credentials" child path and handed to
            // the SMTP client as a network credential.
            var credential = await requestService.TryGetAsync<passwordCredential>(
                path: GraphPath.Build(connector.GetObjectPath(), "credentials"));

            await smtpClient.SendAsync(
                smtp.server,
                smtp.port,
                smtp.useSSL,
                smtp.timeout,
                credential.GetNetworkCredential(),
                smtp.sender,
                recipients,
                subject,
                body,
                attachments,
                severity.informational);
        }
    }

    #endregion

    #region internals

    /// <summary>
    /// Tries to find a sender.
    /// </summary>
    private async Task<GraphObject> FindSenderAsync()
    {
        try
        { 
            // Look up a user for one of the senders of the mail connectors
            var senders = await GetConnectorSendersAsync();
            // No tenant id is passed, so every tenant is searched for each sender in connector
            // order, and the first match is used.
            var user = await senderLookup.LookupAnyUserAsync(senders);
            if (user is not null)
                return user;
        }
        catch (Exception ex)
        {
            // Only the message is logged, and control falls through to the NotFoundException
            // below, so a failing query and an unknown sender look the same to callers.
            logger.Warn($"Failed to find a sender: {ex.Message}");
        }

        throw new NotFoundException(Errors.Alerts_UnableSendMail);
    }

    /// <summary>
    /// Locates a default connector.
    /// </summary>
    private async Task<GraphObject?> FindDefaultConnectorAsync()
    {
        try
        {
            // The default connector comes from an action run under the alert connectors path; a
            // result that is not a GraphObject becomes null through the as cast.
            return await requestService.ExecuteActionAsync(path: GraphPath.Build(
                GraphPath.AlertConnectors,
                "cyverex.graph.getDefaultMailconnector")) as GraphObject;
        }
        catch(Exception ex)
        {
            // A failure gives null, which both public methods report as being unable to send mail.
            logger.Warn($"Failed to find a default connector: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Locates senders from connectors.
    /// </summary>
    private async Task<IEnumerable<string>> GetConnectorSendersAsync()
    {
        var result = new List<string>();
        try
        {
            // Pick up distinct senders from any connector that can send.
            var connectorFilter = "objectType eq 'cyverex.graph.mailConnector' and disabled eq false";
            // Only enabled connectors of the mail connector type are read; null or empty senders
            // are skipped.
            foreach(var connector in await requestService.SearchAllAsync<mailConnector>(
                GraphPath.AlertConnectors,
                options: new FilterOption[] { new(connectorFilter) }))
            {
                if (!string.IsNullOrEmpty(connector.sender))
                    result.Add(connector.sender);
            }
        }
        catch (Exception ex)
        {
            // On failure, the senders gathered so far are returned, possibly none, and the lookup
            // then finds no user.
            logger.Warn($"Failed to enum senders: {ex.Message}");
        }

        return result;
    }
    #endregion
}
