/*
 * Recreates a deleted user by reactivating its mailbox from the tenant's recycle bin. CreateAsync
 * acts only on objects of type microsoft.graph.user: it reads the stored mailbox state, finds the
 * matching deleted mailbox, then, holding last-state locks for the user and the mailbox, activates
 * the mailbox and waits for the user object to appear. Each step that finds nothing returns null,
 * so this handler declines rather than throwing. Activation failures are wrapped in
 * BadRequestException, and a name clash during activation is retried with numbered names.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Backup.Contracts.Settings;
using Cyverex.ServiceManager.Backup.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.VisualStudio.Threading;
using Messages = Cyverex.ServiceManager.Resources.Messages;
using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Backup
{
	public class MailboxCreationHandler : DefaultCreationHandler
	{
		private readonly IAwaiter awaiter;
		private readonly RestoreSettings settings;

		public MailboxCreationHandler(
			ILiveEntityReader liveEntityReader,
			IEntityAdapter entityAdapter,
			IRequestService requestService,
			ILastStateWriter lastStateWriter,
			ILastStateReader lastStateReader,
			IRestoreTracker restoreTracker,
			IAwaiter awaiter,
			IOptions<RestoreSettings> settings,
			ILog logger) :
			base(liveEntityReader, entityAdapter, requestService, lastStateWriter, lastStateReader, restoreTracker, logger)
		{
			this.awaiter = awaiter;
			// Missing options fall back to a default RestoreSettings, so settings is never null.
			this.settings = settings?.Value ?? new RestoreSettings();
		}

		public override async Task<ProtectedObject> CreateAsync(CreationTarget target, EntityUpdate entityUpdate, RestoreContext context)
		{
			// Only for users
			var storedUser = target.LastState;
			if (storedUser.GetObjectType() != "microsoft.graph.user")
				return null;

			var storedMbx = await ReadStoredMailboxAsync(target.LastState);
			if (storedMbx == null)
				return null;

			var mailbox = await GetDeletedMailboxAsync(storedMbx, storedUser);
			if (mailbox == null)
				return null;

			GraphObject created;

			// Locks are taken user first, then mailbox, each keyed by managed system id and object
			// type, and held across the existence check, activation and adaptation.
			using (await lastStateWriter.LockAsync(storedUser.GetManagedSystemId(), storedUser.GetObjectType(), context.ActionContext.CancellationToken))
			using (await lastStateWriter.LockAsync(mailbox.GetManagedSystemId(), mailbox.GetObjectType(), context.ActionContext.CancellationToken))
			{
				// Rechecked under the lock: if the user already exists at its original path,
				// activation is skipped and only logged.
				created = await this.requestService.TryGetAsync(storedUser.GetOriginalPath());
				if (created == null)
				{
					// The activation helper turns its failures into BadRequestException, so this
					// null branch is reached only when it returns null.
					var activated = await ActivateMailboxAsync(mailbox, storedMbx, target.LastState, context);
					if (activated == null)
					{
						logger.Warn($"Unable to activate mailbox {mailbox}. Falling back to a regular user creation");
						return null;
					}

					// The user is expected at target.Path plus the activated mailbox's
					// externalDirectoryObjectId, or an empty segment when that value is absent.
					var waitPath = GraphPath.Build(target.Path, activated.Get<string>("externalDirectoryObjectId", string.Empty));
					created = await this.awaiter.WaitForObjectThrowAsync(waitPath, this.settings.PostCreateWaitTimeout, cancellationToken: context.ActionContext.CancellationToken);
					// The bound result replaces storedUser and is returned as the stored state of
					// the ProtectedObject.
					storedUser = await this.BindAsync(storedUser, created);
				}
				else
				{
					this.logger.Info($"Object {created} is already created.");
				}

				// When the adapter returns null, the stored user stands in for the created object.
				created = this.entityAdapter.AdaptEntity(created, true) ?? storedUser;
			}

			return new ProtectedObject(created, storedUser, ObjectAccessResult.Recreated);
		}

		private async Task<GraphObject> ReadStoredMailboxAsync(GraphObject user)
		{
			// First looks for a stored mailbox whose original id equals the user's; otherwise
			// searches for one whose userPrincipalName or primarySmtpAddress equals the user's
			// UPN, with the value escaped for the filter.
			var stored = await this.lastStateReader.TryReadByOriginalIdAsync("microsoft.exo.mailbox", user.GetOriginalId());
			if (stored == null)
			{
				var userPrincipalName = user.Get<string>("userPrincipalName", string.Empty);
				var filter =
					$"userPrincipalName eq '{UriHelper.EscapeValue(userPrincipalName)}' or primarySmtpAddress eq '{UriHelper.EscapeValue(userPrincipalName)}'";

				stored = await this.lastStateReader.FindFirstAsync("microsoft.exo.mailbox", filter);
			}

			return stored;
		}

		private async Task<GraphObject> GetDeletedMailboxAsync(GraphObject storedMailbox, GraphObject user)
		{
			try
			{
				// Trying to get a mailbox
				GraphObject mailbox = null;

				// Three recycle-bin lookups run in order, exchange GUID, stored mailbox original
				// id, then user UPN, and the first non-null result wins; the GUID lookup is
				// skipped when the GUID is absent or empty.
				var guid = storedMailbox.Get<Guid>("exchangeGuid", Guid.Empty);

				// By Exchange Guid
				if (guid != Guid.Empty)
				{
					var path = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "recycleBin", "mailbox",
						guid.ToString());

					this.logger.Info($"Getting mbx by Exchange Guid {guid} Mbx: {storedMailbox}");
					mailbox = await this.requestService.TryGetAsync(path);
					if (mailbox != null)
						return mailbox;
				}

				// By External ID
				var extIdPath = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "recycleBin", "mailbox", storedMailbox.GetOriginalId());

				this.logger.Info($"Getting mbx by External ID {storedMailbox.GetOriginalId()} Mbx: {storedMailbox}");
				mailbox = await this.requestService.TryGetAsync(extIdPath);
				if (mailbox != null)
					return mailbox;

				// By UPN
				var upn = user.Get<string>("userPrincipalName");
				if (!string.IsNullOrEmpty(upn))
				{
					this.logger.Info($"Getting mbx by UPN {upn} Mbx: {storedMailbox}");
					var path = GraphPath.Build(GraphPath.MsGraphTenants, user.GetManagedSystemId(), "recycleBin", "mailbox", upn);

					return await this.requestService.TryGetAsync(path);
				}
			}
			catch (Exception ex)
			{
				// Any exception from the lookups is logged and swallowed, so CreateAsync receives
				// null and does not recreate the user.
				logger.Error("Failed to find a deleted mailbox", ex);
			}

			return null;
		}

		private async Task<GraphObject> ActivateMailboxAsync(GraphObject mailbox, GraphObject storedMbx, GraphObject user, RestoreContext context)
		{
			try
			{
				context.ActionContext.ThrowIfCancellationRequested();
				await context.ActionContext.Messages.ReportAsync(Messages.Jobs_RestoreMailboxUndelete, storedMbx.GetObjectName());

				// This recycle-bin path is keyed by the user's original id, not by the key that
				// found the mailbox.
				var mbxPath = GraphPath.Build(GraphPath.MsGraphTenants, mailbox.GetManagedSystemId(), "recycleBin", "mailbox",
					user.GetOriginalId());

				// The exchange GUID comes from the live recycle-bin mailbox, while name and UPN
				// come from the stored user.
				var serviceExchangeGuid = mailbox.Get("exchangeGuid").ToString();
				var displayName = user.Get("displayName")?.ToString();
				var upn = user.Get("userPrincipalName")?.ToString();
				var attached = await this.ActivateMailboxAsync(mbxPath, serviceExchangeGuid, displayName, upn);

				if (attached == null)
				{
					this.logger.Error($"Unable to get activated mailbox {mailbox} User: {user}");
					throw new NotFoundException();
				}

				// After activation mailbox should appear under /tenants/{tenantId}/exchange/mailbox/{id}. On older versions of the schema this path wasn't set by the activation function
				var waitPath = attached.GetObjectPath() ?? GraphPath.Build(GraphPath.MsGraphTenants, mailbox.GetManagedSystemId(), "exchange", "mailbox",
					attached.GetId());

				// Waits up to PostCreateWaitTimeout for the activated mailbox to appear at its new
				// path.
				attached = await this.awaiter.WaitForObjectThrowAsync(waitPath, this.settings.PostCreateWaitTimeout, cancellationToken: context.ActionContext.CancellationToken);

				// Updating original mbx id
				storedMbx = await BindAsync(storedMbx, attached);
				attached = entityAdapter.AdaptEntity(attached, false);
				await context.ReportUndedeletedAsync(new RestoreReportItem(attached));

				return attached;
			}
			catch (Exception ex)
			{
				logger.Error("Failed to activate deleted mailbox", ex);
				// Every failure, including cancellation and the NotFoundException above, becomes a
				// BadRequestException carrying the stored mailbox name and the inner message.
				throw new BadRequestException(string.Format(Errors.Restore_UserCreateFailedMaiboxFailed, storedMbx.GetObjectName(), ex.Message));
			}
		}

		private async Task<GraphObject> ActivateMailboxAsync(string mbxPath, string exchangeId, string displayName, string upn)
		{
			var name = displayName;
			// Only ExchangeNameAlreadyExistsException is retried: attempt 0 uses the display name,
			// attempt 1 uses "Name (2)", and so on; a clash on attempt 6, named "Name (7)", is
			// rethrown, so at most seven calls are made.
			for (var idxAttempt = 0;;++idxAttempt)
			{
				try
				{
					var parameters = new Dictionary<string, object>
					{
						{ "exchangeId", exchangeId },
						{ "name", name },
						{ "userPrincipalName", upn }
					};

					this.logger.Info($"Activating mailbox {upn} Guid: {exchangeId}");
					// A result that is not a GraphObject becomes null, which the caller treats as
					// not found.
					return await this.requestService.ExecuteActionAsync(GraphPath.Build(mbxPath, "cyverex.graph.activateMailbox"), parameters) as GraphObject;
				}
				catch (ExchangeNameAlreadyExistsException)
				{
					if (idxAttempt > 5)
						throw;

					name = $"{displayName} ({idxAttempt + 2})";
					this.logger.Warn($"Retrying with another mailbox name {name}");
				}
			}
		}
	}
}
