/*
 * Keeps one event-logging settings record, stored through the request service at a fixed path, and
 * copies its size and retention values onto the service, change and alert logs. InitializeAsync
 * must run before the other members. It reads the record without cache, creates it from defaults
 * when absent or upgrades an older version, then calls ReconfigureAsync, which reads again and
 * applies the values. The enable and disable methods test the cached settings field, throw
 * ConflictException when the state already matches or a section is null, and replace the field
 * with the update's result.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Logging.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Logging;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Logging
{
	public class EventLogService : IEventLogService, IInitializationTask
	{
		private readonly ILog log;
		private readonly IEventLog eventLog;
		private readonly IChangeEventLog changeEventLog;
		private readonly IAlertEventLog alertEventLog;
		private readonly IRequestService requestService;
		/// <summary>
		/// The id here matches the id in GetDefaultSettings. Creation posts to the parent
		/// ServiceSettings path with that id, while every read and update uses this full path.
		/// </summary>
		private readonly string settingPath = GraphPath.Build(GraphPath.ServiceSettings, "1EA664A4-0B9F-4665-9372-F3C55EB01D72");
		/// <summary>
		/// Stays null until InitializeAsync or ReconfigureAsync assigns it; it is replaced after
		/// each enable or disable call.
		/// </summary>
		private eventLogSettings settings;

		public EventLogService(IRequestService requestService, IEventLog eventLog, IChangeEventLog changeEventLog, IAlertEventLog alertEventLog, ILog log)
		{
			this.log = log;
			this.eventLog = eventLog;
			this.changeEventLog = changeEventLog;
			this.alertEventLog = alertEventLog;
			this.requestService = requestService;
		}

		public bool IsMaintenanceCompatible
		{
			get { return true; }
		}

		public eventLogSettings Settings
		{
			get { return settings; }
		}

		/// <summary>
		/// Reads the stored record again rather than trusting the field. A null section leaves its
		/// log unchanged.
		/// </summary>
		public async Task ReconfigureAsync()
		{
			settings = await ReadSettingAsync();

			if (settings.serviceSettings != null)
			{
				// Each property is assigned only when it differs, so unchanged values leave the
				// log untouched.
				if (eventLog.Size != settings.serviceSettings.size)
				{
					eventLog.Size = settings.serviceSettings.size;
				}

				if (eventLog.Retention != settings.serviceSettings.retention)
				{
					eventLog.Retention = settings.serviceSettings.retention;
				}
			}

			if (settings.changeSettings != null)
			{
				if (changeEventLog.Size != settings.changeSettings.size)
				{
					changeEventLog.Size = settings.changeSettings.size;
				}

				if (changeEventLog.Retention != settings.changeSettings.retention)
				{
					changeEventLog.Retention = settings.changeSettings.retention;
				}
			}

			if (settings.alertSettings != null)
			{
				if (alertEventLog.Size != settings.alertSettings.size)
				{
					alertEventLog.Size = settings.alertSettings.size;
				}

				if (alertEventLog.Retention != settings.alertSettings.retention)
				{
					alertEventLog.Retention = settings.alertSettings.retention;
				}
			}
		}

		/// <summary>
		/// Answers from the cached field without any I/O. A null field enables every level.
		/// Otherwise the level is off when global or service logging is disabled, or when the
		/// severity compares below the configured level. For example, with the default
		/// informational level, a severity whose enum value sorts below informational returns
		/// false.
		/// </summary>
		public Task<bool> IsLevelEnabledAsync(severity severity)
		{
			return Task.FromResult(settings == null || !(settings.disabled || settings.serviceSettings.disabled || severity < settings.serviceSettings.level));
		}

		public async Task EnableAsync()
		{
			if (!settings.disabled)
			{
				throw new ConflictException(Errors.Logging_AlreadyEnabled);
			}

			// The update object carries only the top-level flag; all its sections stay null.
			var update = new eventLogSettings { disabled = false };
			settings = await requestService.UpdateAsync<eventLogSettings>(settingPath, update, true);
		}

		/// <summary>
		/// Service logging can be toggled only once a serviceSettings section exists; otherwise
		/// NotConfigured is raised before the already-enabled check.
		/// </summary>
		public async Task EnableServiceLogAsync()
		{
			if (settings.serviceSettings == null)
			{
				throw new ConflictException(Errors.Logging_NotConfigured);
			}

			if (!settings.serviceSettings.disabled)
			{
				throw new ConflictException(Errors.Logging_AlreadyEnabled);
			}

			// Only the nested disabled flag is filled in; size, retention and level are left at
			// their defaults in the update object.
			var update = new eventLogSettings { serviceSettings = new serviceEventLogSettings { disabled = false } };
			settings = await requestService.UpdateAsync<eventLogSettings>(settingPath, update, true);
		}

		public async Task EnableChangeLogAsync()
		{
			if (settings.changeSettings == null)
			{
				throw new ConflictException(Errors.Logging_NotConfigured);
			}

			if (!settings.changeSettings.disabled)
			{
				throw new ConflictException(Errors.Logging_AlreadyEnabled);
			}

			var update = new eventLogSettings { changeSettings = new changeEventLogSettings { disabled = false } };
			settings = await requestService.UpdateAsync<eventLogSettings>(settingPath, update, true);
		}

		public async Task DisableAsync()
		{
			if (settings.disabled)
			{
				throw new ConflictException(Errors.Logging_AlreadyDisabled);
			}

			var update = new eventLogSettings { disabled = true };
			settings = await requestService.UpdateAsync<eventLogSettings>(settingPath, update, true);
		}

		public async Task DisableServiceLogAsync()
		{
			if (settings.serviceSettings == null)
			{
				throw new ConflictException(Errors.Logging_NotConfigured);
			}

			if (settings.serviceSettings.disabled)
			{
				throw new ConflictException(Errors.Logging_AlreadyDisabled);
			}

			var update = new eventLogSettings { serviceSettings = new serviceEventLogSettings { disabled = true } };
			settings = await requestService.UpdateAsync<eventLogSettings>(settingPath, update, true);
		}

		public async Task DisableChangeLogAsync()
		{
			if (settings.changeSettings == null)
			{
				throw new ConflictException(Errors.Logging_NotConfigured);
			}

			if (settings.changeSettings.disabled)
			{
				throw new ConflictException(Errors.Logging_AlreadyDisabled);
			}

			var update = new eventLogSettings { changeSettings = new changeEventLogSettings { disabled = true } };
			settings = await requestService.UpdateAsync<eventLogSettings>(settingPath, update, true);
		}

		/// <summary>
		/// ReconfigureAsync runs last because it reads the stored record again. This fills the
		/// field after creation, since CreateSettingAsync returns the field as it stood.
		/// </summary>
		public async Task InitializeAsync()
		{
			settings = await ReadSettingAsync();
			if (settings == null)
			{
				settings = await CreateSettingAsync();
			}
			else
			{
				settings = await UpdateStoredSettingAsync(settings);
			}

			await ReconfigureAsync();
		}

		public async Task<eventLogSettings> ReadSettingAsync()
		{
			// ExecutionFlow.NoCache makes the read bypass caching. A missing record gives null
			// through the null-conditional operator.
			var result = await requestService.TryGetAsync(settingPath, flow: ExecutionFlow.NoCache);
			return result?.ToDerivedType<eventLogSettings>();
		}

		/// <summary>
		/// Version 2 is the target that UpdateStoredSettingAsync upgrades to. Every section starts
		/// disabled, and the agent section has no level.
		/// </summary>
		public eventLogSettings GetDefaultSettings()
		{
			return new eventLogSettings()
			{
				name = Messages.Config_EventLoggingName,
				description = Messages.Config_EventLoggingDescription,
				categories = new[] { new objectCategory { name = "ServiceSettingType", value = "System" } },
				id = "1EA664A4-0B9F-4665-9372-F3C55EB01D72",
				version = 2,
				serviceSettings = new serviceEventLogSettings()
				{
					disabled = true,
					name = Messages.Config_ServiceEventLoggingName,
					location = "Application and Service Logs",
					level = severity.informational,
					size = 20,
					retention = eventLogRetention.overwriteAsNeeded
				},
				agentSettings = new serviceEventLogSettings()
				{
					disabled = true,
					name = Messages.Config_AgentEventLoggingName,
					location = "Application and Service Logs",
					size = 1,
					retention = eventLogRetention.overwriteAsNeeded
				},
				changeSettings = new changeEventLogSettings()
				{
					disabled = true,
					name = Messages.Config_ChangeAuditEventLoggingName,
					location = "Application and Service Logs",
					level = severity.informational,
					size = 300,
					retention = eventLogRetention.overwriteAsNeeded
				},
				alertSettings = new alertEventLogSettings()
				{
					disabled = true,
					name = Messages.Config_AlertEventLoggingName,
					location = "Application and Service Logs",
					level = severity.informational,
					size = 300,
					retention = eventLogRetention.overwriteAsNeeded
				}
			};
		}

		private async Task<eventLogSettings> CreateSettingAsync()
		{
			// Posts the full default record to the parent settings path; the request's result is
			// not used.
			await requestService.CreateAsync(GraphPath.ServiceSettings, GetDefaultSettings(), ExecutionFlow.NoCache);
			return settings;
		}

		/// <summary>
		/// Upgrades the stored record in steps keyed on its version. With version 0, the service
		/// section is replaced by defaults, and the change, agent and alert sections are added
		/// where null. With version 1, only a missing alert section is added. With version 2 or
		/// higher, the record is returned unchanged.
		/// </summary>
		private async Task<eventLogSettings> UpdateStoredSettingAsync(eventLogSettings settings)
		{
			var defaultSettings = GetDefaultSettings();
			if (defaultSettings.version > settings.version)
			{
				// The upgrade record starts with just the new version number, and each step below
				// adds only the sections it needs.
				var updatedSettings = new eventLogSettings() { version = defaultSettings.version };

				if (settings.version < 1)
				{
					updatedSettings.serviceSettings = defaultSettings.serviceSettings;

					if (settings.changeSettings == null)
					{
						updatedSettings.changeSettings = defaultSettings.changeSettings;
					}

					if (settings.agentSettings == null)
					{
						updatedSettings.agentSettings = defaultSettings.agentSettings;
					}
				}

				if (settings.version < 2)
				{
					if (settings.alertSettings == null)
					{
						updatedSettings.alertSettings = defaultSettings.alertSettings;
					}
				}

				await requestService.UpdateAsync(settingPath, updatedSettings, true);

				// Reads the record back so the caller receives the stored result rather than the
				// partial upgrade record.
				return await ReadSettingAsync();
			}

			return settings;
		}
	}
}
