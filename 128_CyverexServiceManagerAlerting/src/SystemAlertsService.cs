/*
 * Creates, updates, looks up and dismisses system alerts stored under the system-alerts graph
 * path, matching alerts to each other through their metadata string. Writes and searches go
 * through the request service. Most failures are logged as warnings or swallowed, so callers get
 * null, an empty list or a silent no-op instead of an exception. Creating can optionally push the
 * new alert to a mail connector and a Teams-type connector, each found by searching the alert
 * connectors path and then instantiated through the connector service. CreateOrUpdateAsync uses
 * the active search so that alerts with the same metadata still in the new status are overwritten
 * rather than duplicated.
 */
namespace Cyverex.ServiceManager.Alerting;

using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Contracts;
using log4net;
using Provider.Contracts;
using Provider.Contracts.Query;
using Provider.Contracts.Requests;
using Schema.Contracts;
using Schema.Contracts.Extensions;
using Schema.Contracts.Models;
using Schema.Contracts.Models.Alerting;

public class SystemAlertsService : ISystemAlertsService
{
	private readonly ILog logger;
	private readonly IRequestService requestService;
	private readonly IConnectorService connectorService;
	private readonly IAlertActionsBuilder alertActionsBuilder;

	public SystemAlertsService(
		ILog logger,
		IConnectorService connectorService,
		IRequestService requestService,
		IAlertActionsBuilder alertActionsBuilder)
	{
		this.logger = logger;
		this.requestService = requestService;
		this.connectorService = connectorService;
		this.alertActionsBuilder = alertActionsBuilder;
	}

	/// <inheritdoc />
	public async Task<systemAlert> CreateAsync(
		string subject,
		alertAction[] actions,
		severity severity,
		bool dimissable,
		string metadata,
		string message = null,
		bool autoHide = false,
		bool sendToChannels = false,
		string ownerId = null,
		string correlationId = null)
	{
		// The alert always starts in the new status, which is the status the active-alert searches
		// filter on, so it can be found again by its metadata.
		systemAlert input = new()
		{
			status = alertStatus.@new,
			subject = subject,
			severity = severity,
			metadata = metadata,
			actions = actions,
			message = message,
			dismissable = dimissable,
			autoHide = autoHide,
			categories = new[] {new objectCategory() {name = "AlertType", value = "System"}},
			ownerId = ownerId,
			correlationId = correlationId
		};

		// The catch covers both the create and the channel sending, but SendToDefaultChannelsAsync
		// catches its own errors, so a channel failure does not turn a successful create into
		// null.
		try
		{
			var created = await requestService.CreateAsync<systemAlert>(GraphPath.SystemAlerts, input);

			if (sendToChannels)
			{
				await SendToDefaultChannelsAsync(created);
			}

			return created;
		}
		catch (Exception ex)
		{
			logger.Warn($"Failed to create a system alert {subject}: {ex.Message}");
		}

		return null;
	}

	/// <inheritdoc />
	public async Task
		CreateOrUpdateAsync(
			string subject,
			alertAction[] actions,
			severity severity,
			bool dimissable,
			string metadata,
			string message = null,
			bool autoHide = false,
			bool sendToChannels = false,
			string ownerId = null)
	{
		// A null or empty metadata string, or a failed search, yields an empty list here, so both
		// cases fall through to creating a fresh alert.
		var existingAlertIds = await GetActiveAsync(metadata);

		if (!existingAlertIds.Any())
		{
			await CreateAsync(subject, actions, severity, dimissable, metadata, message, autoHide, sendToChannels,
				ownerId);

			return;
		}

		// This payload leaves metadata, status, categories, ownerId and correlationId unset, and
		// sendToChannels only takes effect on the create path, so updates are never sent to
		// channels.
		var updatedAlert = new systemAlert()
		{
			subject = subject,
			severity = severity,
			actions = actions,
			message = message,
			dismissable = dimissable,
			autoHide = autoHide,
		};

		foreach (var id in existingAlertIds)
		{
			// Each matching id is updated in turn; a failing update is only logged by UpdateAsync,
			// and the loop carries on with the rest.
			await UpdateAsync(id, updatedAlert);
		}
	}

	/// <inheritdoc />
	public Task UpdateAsync(
		string id,
		string subject)
	{
		// The patch object carries only the subject.
		return UpdateAsync(id, new alert() { subject = subject });
	}

	/// <inheritdoc />
	public async Task<IEnumerable<string>> GetActiveAsync(
		string meta)
	{
		// A null or empty meta returns an empty list without querying, and any search error is
		// swallowed into the same empty result.
		try
		{
			if (!string.IsNullOrEmpty(meta))
			{
				return await GetActiveAsync(new[] { meta });
			}
		}
		catch
		{
			// ignored
		}

		return Enumerable.Empty<string>();
	}

	/// <inheritdoc />
	public Task<systemAlert> GetLastAsync(
		string meta)
	{
		return GetLastAsync(meta, false);
	}

	/// <inheritdoc />
	public Task<systemAlert> GetLastActiveAsync(
		string meta)
	{
		return GetLastAsync(meta, true);
	}

	/// <inheritdoc />
	public async Task DismissAsync(
		string id)
	{
		try
		{
			var alert = new alert() { status = alertStatus.dismissed };

			await requestService.UpdateAsync(GraphPath.Build(GraphPath.SystemAlerts, id), alert);
		}
		catch (Exception ex)
		{
			logger.Warn($"Failed to dismiss alert {id}: {ex.Message}");
		}
	}

	/// <inheritdoc />
	public Task DismissByMetaAsync(
		string meta)
	{
		return DismissByMetaAsync(new[] { meta });
	}

	/// <inheritdoc />
	public async Task DismissByMetaAsync(
		IEnumerable<string> meta)
	{
		// This calls the private overload, which has no try block, so search errors propagate to
		// the caller here, unlike in the string overload of GetActiveAsync.
		var alertIds = await GetActiveAsync(meta);

		foreach (var id in alertIds)
		{
			await DismissAsync(id);
		}
	}

	private async Task<IEnumerable<string>> GetActiveAsync(
		IEnumerable<string> meta)
	{
		// For meta ["a","b"] this builds "(metadata eq 'a' or metadata eq 'b')" with each value
		// escaped; the filter below then ANDs it with status eq 'new'.
		var metaConditions = $"({string.Join(" or ", meta.Select(a => "metadata eq '" + UriHelper.EscapeValue(a) + "'"))})";

		var searchOptions =
			new QueryOption[]
			{
				new FilterOption($"{metaConditions} and {nameof(alert.status)} eq '{alertStatus.@new}'"),
			};

		// Only the id field is requested, under the elevated execution flow, and the ids are
		// materialised into an array so the result is not re-queried on each enumeration.
		return (await requestService.SearchAllAsync(GraphPath.SystemAlerts, new[] { "id" }, searchOptions, ExecutionFlow.Elevated))
			.Select(a => a.GetId()).ToArray();
	}

	private async Task<systemAlert> GetLastAsync(
		string meta,
		bool newOnly)
	{
		// An empty meta returns null without any query; any later search error also returns null.
		if (string.IsNullOrEmpty(meta))
		{
			return null;
		}

		try
		{
			var conditions = $"metadata eq '{UriHelper.EscapeValue(meta)}'";

			if (newOnly)
			{
				conditions += $" and {nameof(alert.status)} eq '{alertStatus.@new}'";
			}

			// The search is ordered by createdDateTime and only the first match is returned.
			QueryOption[] queryOptions =
			{
				new FilterOption(conditions),
				new OrderOption("createdDateTime")
			};

			return await requestService.SearchFirstAsync<systemAlert>(GraphPath.SystemAlerts, null, queryOptions);
		}
		catch
		{
			return null;
		}
	}

	private async Task UpdateAsync(
		string id,
		alert alert)
	{
		try
		{
			await requestService.UpdateAsync(GraphPath.Build(GraphPath.SystemAlerts, id), alert);
		}
		catch (Exception e)
		{
			logger.Warn($"Failed to update a system alert {id} '{alert.subject}': {e.Message}");
		}
	}

	private async Task SendToDefaultChannelsAsync(systemAlert alert)
	{
		try
		{
			// Mail is tried before Teams. An exception while looking up either connector stops the
			// remaining sends, but send errors are caught inside SendToChannelAsync, so a failed
			// mail send does not block Teams.
			var mailConnector = await GetMailConnectorAsync();
			await SendToChannelAsync(alert, mailConnector);

			var teamsConnector = await GetConnectorAsync("cyverex.graph.teamsConnector");
			await SendToChannelAsync(alert, teamsConnector);
		}
		catch (Exception ex)
		{
			logger.Warn($"Failed to send a system alert {alert.id} '{alert.subject}': {ex.Message}");
		}
	}

	private async Task<GraphObject> GetConnectorAsync(
		string type)
	{
		var filter = $"objectType eq '{type}'";

		// Enabled connectors sort first because false orders before true, then configured ones. A
		// disabled connector is still returned when no enabled one exists, and null is returned
		// when none are found.
		var selectedConnector =
			(await requestService.SearchAllAsync(GraphPath.AlertConnectors, new[] { "*" },
				new[] { new FilterOption(filter) }))
			.OrderBy(c => c.IsDisabled())
			.ThenByDescending(c => c.Get<bool>("configured"))
			.FirstOrDefault();

		return selectedConnector;
	}

	private async Task<GraphObject> GetMailConnectorAsync()
	{
		var filter =
			"(objectType eq 'cyverex.graph.mailConnector' or objectType eq 'cyverex.graph.smtpConnector') and disabled eq false";

		// Only enabled mail or SMTP connectors are searched; configured ones are preferred, then
		// the one marked default.
		var selectedConnector =
			(await requestService.SearchAllAsync(GraphPath.AlertConnectors, new[] { "*" },
				new[] { new FilterOption(filter) }))
			.OrderByDescending(c => c.Get<bool>("configured"))
			.ThenByDescending(c => c.Get<bool>("default"))
			.FirstOrDefault();

		return selectedConnector;
	}

	private async Task SendToChannelAsync(systemAlert alert, GraphObject connector)
	{
		// A missing connector is skipped silently.
		if (connector == null)
		{
			return;
		}

		try
		{
			var body = alertActionsBuilder.FormatHtml(alert.actions);

			var connectorInstance = await connectorService.GetAsync<IAlertingConnector>(connector.GetId());
			await connectorInstance.SendMessageAsync(body, alert.subject, alert.severity);
		}
		catch (Exception ex)
		{
			logger.Warn(
				$"Failed to send a system alert to channel '{connector.GetObjectName()} Subject: '{alert.subject} Error: {ex.Message}");
		}
	}
}
