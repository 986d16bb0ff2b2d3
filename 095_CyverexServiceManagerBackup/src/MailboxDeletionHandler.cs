/*
 * Handles deletion of Exchange mailbox objects during a restore. A mailbox that no longer exists
 * live is only logged. Otherwise the matching user is looked up. If that user has the Exchange
 * plan enabled, the user's licenses are changed instead of the mailbox being deleted: they are set
 * back to licenses found in change history around the restore point, or the plan is disabled when
 * no such record exists. Without such a user, the mailbox is deleted through the restore tracker
 * and reported as deleted.
 */
using System;
using System.Linq;
using log4net;
using System.Collections.Generic;
using MoreLinq;
using Microsoft.Extensions.Options;
using Cyverex.ServiceManager.Common;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Office365.Contracts.Extensions;

namespace Cyverex.ServiceManager.Backup
{
	public class MailboxDeletionHandler : IDeletionHandler
	{
		private readonly IQueryFactory queryFactory;
		private readonly RestoreSettings restoreSettings;
		private readonly IExchangeHelper exchangeHelper;
		private readonly IRequestService requestService;
		private readonly IRecycleBin recycleBin;
		private readonly IEntityAdapter entityAdapter;
		private readonly IRestoreTracker tracker;
		private readonly ILiveEntityReader liveEntityReader;
		private readonly ILog logger;

		public MailboxDeletionHandler(
			ILiveEntityReader liveEntityReader,
			IRequestService requestService,
			IQueryFactory queryFactory,
			IOptions<RestoreSettings> settings,
			IExchangeHelper exchangeHelper,
			IRecycleBin recycleBin,
			IEntityAdapter entityAdapter,
			IRestoreTracker tracker,
			ILog logger)
		{
            this.logger = logger;
            this.queryFactory = queryFactory;
			this.entityAdapter = entityAdapter;
			this.exchangeHelper = exchangeHelper;
			this.requestService = requestService;
			this.liveEntityReader = liveEntityReader;
			this.recycleBin = recycleBin;
			this.tracker = tracker;

            // A missing options object or a null Value falls back to default RestoreSettings, so
            // ExchangeMetadataFrame is always read from a non-null instance.
            this.restoreSettings = settings?.Value ?? new RestoreSettings();
		}

		public Task<bool> IsResponsibleAsync(GraphObject storedObject, RestoreContext restoreCtxs)
		{
			string graphType = storedObject.GetObjectType();
			// The type name is matched ignoring case, so MICROSOFT.EXO.MAILBOX is claimed as well,
			// while a null type is not claimed.
			return Task.FromResult(StringComparer.OrdinalIgnoreCase.Equals(graphType, "microsoft.exo.mailbox"));
		}

		public async Task DeleteObjectAsync(GraphObject storedObject, RestoreContext restoreCtx)
		{
			var mbxPath = this.queryFactory.CreatePath(storedObject.GetOriginalPath());

			// The live lookup decides whether anything is left to delete. When it returns null,
			// the method returns early and reports neither a deletion nor a failure.
			var liveMbx = await this.liveEntityReader.TryGetAsync(mbxPath, true, false);
			if (liveMbx == null)
			{
				bool softDeleted = await this.recycleBin.IsSoftDeletedAsync(storedObject.GetOriginalPath());
				this.logger.Warn($"Mailbox is already deleted. Soft deleted: {softDeleted} Mbx: {storedObject}");
				return;
			}

			// Determine if the mailbox is shared or resource
			bool isShared = storedObject.Get<bool>("isShared", false);
			bool isResource = storedObject.Get<bool>("isResource", false);
			bool isSyncd = storedObject.Get<bool>("isDirSynced", false);
			// These flags default to false when absent and are only written to the log; they do
			// not choose which branch runs.
			this.logger.Warn($"Deleting mailbox {storedObject.GetObjectName()} Shared: {isShared} Resource: {isResource} DirSynced: {isSyncd}");

			// Retrieve user
			var user = await TryGetUserAsync(mbxPath);
			// A user with the Exchange plan enabled takes the license path. A missing user, or one
			// without the plan, falls through to direct deletion.
			if (user != null && exchangeHelper.IsPlanEnabled(user))
			{
				this.logger.Warn("Updating Exchange license on " + storedObject.GetObjectName());
				await RemoveLicenseAsync(user, restoreCtx);
			}
			else
			{
				// Force mailbox deletion
				this.logger.Warn("Deleting mailbox " + storedObject.GetObjectName());
				await DeleteMailboxAsync(storedObject, restoreCtx);
			}
		}

		private async Task RemoveLicenseAsync(GraphObject user, RestoreContext restoreCtx)
		{
			restoreCtx.ActionContext.ThrowIfCancellationRequested();

			// This returns null when the context has no point in time or when no history record
			// qualifies, and that null sends the user to plan disabling.
			var assigned = await FindLicenseAssignmentAsync(user, restoreCtx);
			await restoreCtx.ActionContext.Messages.ReportAsync(Messages.Restore_LicenseMailboxDelete, user.GetObjectName());

			if (assigned == null)
			{
				// Aggressive removal of license
				await exchangeHelper.DisablePlanAsync(user, restoreCtx);
			}
			else
			{
                // Set license assigment to a previous state
				await exchangeHelper.UpdateLicenseAsync(user, assigned, restoreCtx);
			}
		}

		private async Task DeleteMailboxAsync(GraphObject storedObject, RestoreContext restoreCtx)
		{
			restoreCtx.ActionContext.ThrowIfCancellationRequested();

			await restoreCtx.ActionContext.Messages.ReportAsync(
				Messages.Jobs_Deleting,
				storedObject.GetObjectName(),
				storedObject.GetObjectType());

			// The tracker deletes by original path. The deletion is reported only after that call
			// completes, so if it throws, no deleted entry is reported.
			await this.tracker.DeleteAsync(storedObject.GetOriginalPath(), restoreCtx);

			await restoreCtx.ReportDeletedAsync(new RestoreReportItem(storedObject));
		}

		private async Task<GraphObject?> TryGetUserAsync(IRequestPath mailboxPath)
		{
			// The user is looked up under the mailbox's tenant using the last key of the mailbox
			// path, so only a user sharing that key is found.
			var userPath = GraphPath.Build(GraphPath.MsGraphTenants, mailboxPath.GetTenantId(), "users", mailboxPath.LastKey);
			var userRecord = await this.liveEntityReader.TryGetAsync(userPath, true, false);
			return this.entityAdapter.AdaptEntity(userRecord);
		}

		private async Task<IEnumerable<GraphObject>?> FindLicenseAssignmentAsync(GraphObject user, RestoreContext restoreCtx)
		{
			if (restoreCtx.PointInTime == null)
			{
				return null;
			}

			// The window is centred on the point in time. With 12:00 and a frame of one hour,
			// snapshots from 11:00 to 13:00 inclusive qualify.
			DateTime highCap = restoreCtx.PointInTime.Value + this.restoreSettings.ExchangeMetadataFrame;
			DateTime lowCap = restoreCtx.PointInTime.Value - this.restoreSettings.ExchangeMetadataFrame;
			var history = HistoryRecordProps.MakeAdded("assignedLicenses");
			// Single quotes are doubled for the filter's string literal, so O'Neil becomes
			// O''Neil.
			var originalId = user.GetOriginalId()?.Replace("'", "''");
			// The any() condition keeps only records whose added assignedLicenses collection is
			// non-empty.
			var filter = $"{"originalId"} eq '{originalId}' and {"snapshotDateTime"} le {highCap.ToString("O")} and {"snapshotDateTime"} ge {lowCap.ToString("O")} and {history}/any()";
			var options = new QueryOption[]
			{
				new OrderOption("snapshotDateTime", false),
				new FilterOption(filter),
			};

			var records = await this.requestService.SearchAllAsync(GraphPath.ChangeRecords, null, options, ExecutionFlow.Chunk);
			if (!records.Any())
			{
				this.logger.Warn($"No added licenses record found for user {user}");
				return null;
			}

			// A record qualifies when its added licenses include Exchange and the licenses it
			// removed do not. Its removed set, the licenses held before the change, is then
			// returned. Records whose removed set also includes Exchange are logged and skipped,
			// and the search moves on to the next record.
			foreach (var record in records)
			{
				IEnumerable<GraphObject>? added = record.GetAsGraphCollection(HistoryRecordProps.MakeAdded("assignedLicenses"));
				if (await this.exchangeHelper.IsExchangeLicenseAsync(user.GetManagedSystemId(), added))
				{
					IEnumerable<GraphObject>? prevLicenses = record.GetAsGraphCollection(HistoryRecordProps.MakeRemoved("assignedLicenses"));
					if (await this.exchangeHelper.IsExchangeLicenseAsync(user.GetManagedSystemId(), prevLicenses))
					{
						// Re-enabling license
						this.logger.Warn($"Removed license enables Exchange. Record: {record}");
					}
					else
					{
						return prevLicenses;
					}
				}
			}

			this.logger.Warn($"No license assignment record for user {user}");
			return null;
		}

	}
}
