/*
 * Exposes an alert connector graph object as SMTP settings: sender, recipients, server, port, SSL,
 * timeout and credential. Initialized reports whether a server, a sender and at least one
 * recipient are present. CheckAsync validates those fields and the port, throwing
 * BadRequestException for the first problem it finds.
 */
namespace Cyverex.ServiceManager.Alerting.Teams;

using Common.Contracts.Exceptions;
using Contracts;
using log4net;
using Schema.Contracts;
using Schema.Contracts.Extensions;
using Schema.Contracts.Models;
using Schema.Contracts.Models.Alerting;
using System.Net;

public class SmtpConnectorConfig : ISmtpConnectorConfig, IConnectorConfig
{
	private readonly ILog logger;
	private readonly smtpConnector settings;

	public SmtpConnectorConfig(ILog logger, GraphObject settings)
	{
		this.logger = logger;
		// The graph object is converted to smtpConnector once here, and every property below reads
		// from the converted object.
		this.settings = settings.ToDerivedType<smtpConnector>();
	}

	public Task<bool> InitAsync()
	{
		// Does no setup work; it only reports whether the required fields are present.
		return Task.FromResult(Initialized);
	}

	public alertConnector Settings => settings;
	/// <summary>
	/// Only Recipients tolerates null settings; the other properties dereference settings directly.
	/// </summary>
	public IEnumerable<string> Recipients => settings?.recipients;
	public string Sender => settings.sender;
	public NetworkCredential Credential => settings.credentials.GetNetworkCredential();
	public string Server => settings.server;
	public int Port => settings.port;
	public bool UseSSL => settings.useSSL;
	public int Timeout => settings.timeout;

	public bool Initialized =>
		!string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Sender) && (Recipients?.Any() ?? false);

	public Task CheckAsync()
	{
		if (string.IsNullOrEmpty(settings.sender))
		{
			logger.Warn($"Sender is missing from the connector {settings}");
			throw new BadRequestException(Resources.Errors.Alerts_SenderEmpty);
		}

		if (!(settings.recipients?.Any() ?? false))
		{
			logger.Warn($"Recipients are missing from the connector {settings}");
			throw new BadRequestException(Resources.Errors.Alerts_RecipientsEmpty);
		}

		if (string.IsNullOrEmpty(settings.server))
		{
			logger.Warn($"Server name is missing from the connector {settings}");
			throw new BadRequestException(Resources.Errors.Alerts_MailServerEmpty);
		}

		// Ports 0 through 65535 pass, while -1 or 70000 are rejected. Timeout, SSL and credentials
		// are not validated.
		if (settings.port is < 0 or > 65535)
		{
			logger.Warn($"Invalid mail server port {settings.port}");
			throw new BadRequestException(Resources.Errors.Alerts_InvalidTcpPort);
		}

		return Task.CompletedTask;
	}

	/// <inheritdoc />
	public Task AutoConfigureAsync()
	{
		// A config that is already initialized skips CheckAsync entirely, so its port is not
		// range-checked on this path.
		return Initialized ? Task.CompletedTask : CheckAsync();
	}
}
