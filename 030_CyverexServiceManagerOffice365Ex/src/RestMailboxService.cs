/*
 * Turns mailbox operations into Exchange cmdlet calls. Each public method builds a dictionary of
 * cmdlet parameters and passes it, with the tenant id and a routing anchor, to the injected
 * command invoker. CreateAnchor builds that anchor from the tenant and mailbox ids when both parse
 * as GUIDs, and returns null otherwise. Most methods log the attempt, then log and rethrow any
 * failure; the UM enable and disable calls instead treat their already-done exceptions as success.
 * Permission changes are sent one entry at a time through private helpers that retry a not-found
 * trustee by name instead of by id.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Exchange
{
	/// <summary>
	/// The only state is the two injected dependencies, so calls are independent and none has to
	/// come before another.
	/// </summary>
	public class RestMailboxService : IMailboxService
	{
		private readonly ILog logger;
		/// <summary>
		/// Every cmdlet goes through this invoker; it takes the tenant id, cmdlet name, parameter
		/// dictionary and an anchor that may be null.
		/// </summary>
		private readonly IExoCommandInvoker commandInvoker;

		public RestMailboxService(ILog logger, IExoCommandInvoker commandInvoker) 
		{
			this.logger = logger;
			this.commandInvoker = commandInvoker;
		}

		public async Task DeleteMailboxAsync(string tenantId, string mailboxId, bool permanent)
		{
			try 
			{
				logger.Info($"Deleting mailbox: {mailboxId}");
				// Confirm is set to false so the removal runs without a confirmation prompt.
				var p = new Dictionary<string, object> { { "Identity", mailboxId }, { "Confirm", false } };
				// PermanentlyDelete is added only when asked for; without it the call carries just
				// Identity and Confirm.
				if (permanent) 
				{
					p.Add("PermanentlyDelete", true);
				}

				await commandInvoker.InvokeAsync(tenantId, "Remove-Mailbox", p, CreateAnchor(tenantId, mailboxId));
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to remove mailbox. Id: {mailboxId}", e);
				throw;
			}
		}

		public async Task EnableUMAsync(string tenantId, string mailboxId, string policy, IEnumerable<string> extensions = null, string sipResourceId = null)
		{
			try
			{
				logger.Info($"Enabling UM {mailboxId}");
				// PinExpired is always sent as true, whatever the caller passes.
				var param = new Dictionary<string, object> { { "Identity", mailboxId }, { "UMMailboxPolicy", policy },  {"PinExpired", true } };
				// Extensions is left out when the sequence is null or empty, so an empty list
				// never reaches the cmdlet as a parameter.
				if (extensions != null && extensions.Any())
				{
					param.Add("Extensions", extensions);
				}

				if (!string.IsNullOrEmpty(sipResourceId)) 
				{
					param.Add("SIPResourceIdentifier", sipResourceId);
				}

				await commandInvoker.InvokeAsync(tenantId, "Enable-UMMailbox", param, CreateAnchor(tenantId, mailboxId));
			}
			catch (UmAlreadyEnabledException)
			{
				logger.Warn($"UM already enabled. ID: {mailboxId}");
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to enable UM on mailbox {mailboxId}", e);
				throw;
			}
		}

		public async Task UpdateUMAsync(string tenantId, string mailboxId, string policy) 
		{
			try
			{
				logger.Info($"Updating UM policy {mailboxId}");
				var p = new Dictionary<string, object> { { "Identity", mailboxId }, { "UMMailboxPolicy", policy } };

				await commandInvoker.InvokeAsync(tenantId, "Set-UMMailbox", p, CreateAnchor(tenantId, mailboxId));
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to update UM policy on mailbox {mailboxId}", e);
				throw;
			}
		}

		public async Task DisableUMAsync(string tenantId, string mailboxId) 
		{
			try
			{
				logger.Info($"Disabling UM {mailboxId}");
				var param = new Dictionary<string, object> { { "Identity", mailboxId } };

				await commandInvoker.InvokeAsync(tenantId, "Disable-UMMailbox", param, CreateAnchor(tenantId, mailboxId));
			}
			catch (UmAlreadyDisabledException)
			{
				logger.Warn($"UM already disabled. ID: {mailboxId}");
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to disable UM {mailboxId}", e);
				throw;
			}
		}

		public async Task UndeleteMailboxAsync(string tenantId, GraphObject deletedMailbox)
		{
			var mailboxExchangeId = deletedMailbox.Get<Guid>("exchangeGuid");
			var windowLiveId = deletedMailbox.Get<string>("windowsLiveId");

			// Validation runs before the try block, so a missing exchangeGuid or live id throws
			// NotFoundException without reaching the catch below.
			if (mailboxExchangeId == Guid.Empty || string.IsNullOrEmpty(windowLiveId))
			{
				logger.Warn($"Unable to undelete mailbox {mailboxExchangeId}. Exchange Guid: {mailboxExchangeId} LiveId: {windowLiveId}");
				throw new NotFoundException();
			}
			var mailboxId = mailboxExchangeId.ToString();

			var p = new Dictionary<string, object> 
			{ 
				{ "SoftDeletedObject", mailboxExchangeId }, 
				{ "WindowsLiveID", windowLiveId },
				{ "Confirm", false },
			};

			// The third argument asks for the MBX: prefix. The id is the formatted exchange GUID,
			// so the anchor is non-null whenever the tenant id parses.
			var anchor = CreateAnchor(tenantId, mailboxId, true);

			try
			{
				logger.Info($"Undeleting mailbox: {mailboxId} LiveId: {windowLiveId} Anchor: {anchor}");
				await commandInvoker.InvokeAsync(tenantId, "Undo-SoftDeletedMailbox", p, anchor);
			}
			catch (Exception e)
			{
				logger.Error($"Failed to undelete mailbox. Id: {mailboxId} Windows live ID: {windowLiveId} Anchor: {anchor}", e);
				throw;
			}
		}

		public async Task UpdateMailboxAsync(string tenantId, string mailboxId, GraphObject update)
		{
			try 
			{
				logger.Info($"Updating mailbox: {mailboxId}");
				var param = new Dictionary<string, object> { { "Identity", mailboxId } };
				// Each property of the update becomes a cmdlet parameter. Dictionary.Add throws on
				// a key that is already present, so an update holding an exact "Identity" key
				// fails here and is logged and rethrown below.
				foreach (var prop in update) 
				{
					param.Add(prop.Key, prop.Value);
				}
			
				await commandInvoker.InvokeAsync(tenantId, "Set-Mailbox", param, CreateAnchor(tenantId, mailboxId));
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to update mailbox. Id: {mailboxId}", e);
				throw;
			}
		}

		public async Task<Mailbox> ActivateMailboxAsync(string tenantId, string mailboxExchangeId, string name, string upn)
		{
			// The anchor is built outside the try block so the failure log can include it.
			var anchor = CreateAnchor(tenantId, mailboxExchangeId, useMbxPrefix: true);
			try
			{
				logger.Info($"Attaching mailbox: {mailboxExchangeId} UPN: {upn} Name: {name} Anchor: {anchor}");
				var p = new Dictionary<string, object>
				{
					{ "InactiveMailbox", mailboxExchangeId },
					{ "Name", name },
					// Not documented, but it's crucial to specify the UPN here.
					{ "MicrosoftOnlineServicesID", upn },
				};

				// Returns null when the cmdlet yields no objects; otherwise the first result is
				// converted to a Mailbox.
				var mbx = (await commandInvoker.InvokeAsync(tenantId, "New-Mailbox", p, anchor))
					.FirstOrDefault();

				return mbx?.ToDerivedType<Mailbox>();
			}
			catch (Exception e)
			{
				logger.Error($"Failed to attach mailbox. Id: {mailboxExchangeId} Anchor: {anchor}", e);
				throw;
			}
		}

		public async Task ConvertAsync(string tenantId, string mailboxId, string type)
		{
			var p = new Dictionary<string, object>
				{
					{ "Identity", mailboxId },
					{ "Type", type },
				};

			try
			{
				logger.Info($"Converting mailbox {mailboxId} Type: {type}");
				// Conversion uses the same Set-Mailbox cmdlet as UpdateMailboxAsync, with only
				// Identity and Type.
				await commandInvoker.InvokeAsync(tenantId, "Set-Mailbox", p, CreateAnchor(tenantId, mailboxId));
			}
			catch (Exception e)
			{
				logger.Error($"Failed to convert mailbox {mailboxId}", e);
				throw;
			}
		}

		public async Task AddMailboxPermissionsAsync(string tenantId, string userId, IEnumerable<MailboxPermission> permissions)
		{
			// Entries are applied in order, one awaited call each. A failure stops the loop, and
			// entries already applied stay applied. An empty sequence makes no calls.
			foreach (var p in permissions) await UpdateMailboxPermissionsAsync(tenantId, userId, "Add-MailboxPermission", p);
		}

		public async Task RemoveMailboxPermissionsAsync(string tenantId, string userId, IEnumerable<MailboxPermission> permissions)
		{
			foreach (var p in permissions) await UpdateMailboxPermissionsAsync(tenantId, userId, "Remove-MailboxPermission", p);
		}

		public async Task AddRecipientPermissionsAsync(string tenantId, string userId, IEnumerable<RecipientPermission> permissions)
		{
			foreach (var p in permissions) await UpdateRecipientPermissionAsync(tenantId, userId, p, "Add-RecipientPermission");
		}

		public async Task RemoveRecipientPermissionsAsync(string tenantId, string userId, IEnumerable<RecipientPermission> permissions)
		{
			foreach (var p in permissions) await UpdateRecipientPermissionAsync(tenantId, userId, p, "Remove-RecipientPermission");
		}

		public async Task EnableArchiveAsync(string tenantId, string mailboxId, string archiveName)
		{
			try 
			{
				logger.Info($"Enabling mailbox: {mailboxId} Archive: {archiveName}");
				// Archive=true makes Enable-Mailbox act on the archive. ArchiveName is added only
				// when it is non-empty.
				var p = new Dictionary<string, object> 
				{
					{ "Identity", mailboxId },
					{ "Confirm", false },
					{ "Archive", true },
				};
				if (!string.IsNullOrEmpty(archiveName))
				{
					p.Add("ArchiveName", archiveName);
				}

				await commandInvoker.InvokeAsync(tenantId, "Enable-Mailbox", p, CreateAnchor(tenantId, mailboxId));
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to enable mailbox. Id: {mailboxId}", e);
				throw;
			}
		}

		public async Task DisableArchiveAsync(string tenantId, string mailboxId)
		{
			try 
			{
				logger.Info($"Disabling mailbox archive: {mailboxId}");
				var p = new Dictionary<string, object> 
				{
					{ "Identity", mailboxId },
					{ "Confirm", false },
					{ "Archive", true },
				};
				await commandInvoker.InvokeAsync(tenantId, "Disable-Mailbox", p, CreateAnchor(tenantId, mailboxId));
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to disable mailbox. Id: {mailboxId}", e);
				throw;
			}
		}

		private async Task UpdateRecipientPermissionAsync(string tenantId, string userId, RecipientPermission perm, 
			string cmdlet)
		{
			try
			{
				await UpdateRecipientPermissionImplAsync(tenantId, userId, perm, cmdlet, false);
			}
			catch (NotFoundException e)
			{
				// A not-found message that contains the identity means the target mailbox itself
				// is missing, so the exception goes to the caller. A rethrow from a catch block
				// skips the general catch below, so it is not logged there.
				if (e.Message != null && e.Message.Contains(userId))
				{
					throw;
				}

				// User id not found, perhaps it's being created and we can look it up by name.
				// EOL bug.
				logger.Warn($"Failed to update recipient perimissions by id. User: {userId}", e);

				try
				{
					// The second attempt sends the trustee's name instead of its id. A second
					// not-found is only logged and swallowed, so the permission is skipped without
					// an error. Any other exception from this retry escapes directly, without the
					// warning in the outer catch.
					await UpdateRecipientPermissionImplAsync(tenantId, userId, perm, cmdlet, true);
				}
				catch (NotFoundException f)
				{
					logger.Warn($"Failed to update recipient perimissions by name. User: {userId}", f);
				}
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to update recipient perimissions {userId}", e);
				throw;
			}

		}

		private async Task UpdateRecipientPermissionImplAsync(string tenantId, string userId, RecipientPermission perm,
			string cmdlet, bool useName)
		{
			 
				var p = new Dictionary<string, object>
				{
					{ "Identity", userId },
					{ "Confirm", false },
					{ "Trustee", useName ? perm.trusteeName : perm.trustee },
					{ "AccessRights", "SendAs" }
				};

				await commandInvoker.InvokeAsync(tenantId, cmdlet, p, CreateAnchor(tenantId,userId));
		}

		private async Task UpdateMailboxPermissionsAsync(string tenantId, string userId, string cmdlet, 
			MailboxPermission permission)
		{
			try
			{
				await UpdateMailboxPermissionsImplAsync(tenantId, userId, cmdlet, permission, false);
			}
			catch (NotFoundException e)
			{
				// Same rule as for recipient permissions: a message naming the identity means the
				// mailbox is missing, and anything else is taken as an unresolved user and retried
				// by name.
				if (e.Message != null && e.Message.Contains(userId))
				{
					throw;
				}

				// User id not found, perhaps it's being created and we can look it up by name.
				// EOL bug.
				logger.Warn($"Failed to update mailbox perimissions by id. User: {userId}", e);

				try
				{
					await UpdateMailboxPermissionsImplAsync(tenantId, userId, cmdlet, permission, true);
				}
				catch (NotFoundException f)
				{
					logger.Warn($"Failed to update mailbox perimissions by name. User: {userId}", f);
				}
			}
			catch (Exception e)
			{
				logger.Warn($"Failed to update mailbox perimissions {userId}", e);
				throw;
			}
		}

		private async Task UpdateMailboxPermissionsImplAsync(string tenantId, string userId,
			string cmdlet, MailboxPermission permission, bool useName)
		{
			// The user parameter is the id on the first attempt and the user name on the retry.
			var name = useName ? permission.userName : permission.user;

			var p = new Dictionary<string, object>
			{
				{ "Identity", userId },
				{ "Confirm", false },
				{ "User", name },
				{ "AccessRights", permission.accessRights?.ToArray() },
				{ "InheritanceType", permission.inheritanceType },
				{ "Deny", permission.deny }
			};

			// The guard skips building the interpolated message when info logging is off. The
			// message shows both the name and the id, whichever one is being sent.
			if (logger.IsInfoEnabled)
			{
				logger.Info($"Updating mailbox permissions. Identity: {userId} User: {permission.userName} ({permission.user}) Rights: {permission.accessRights?.JoinValues()} Deny: {permission.deny} InheritanceType: {permission.inheritanceType}");
			}

			await commandInvoker.InvokeAsync(tenantId, cmdlet, p, CreateAnchor(tenantId, userId));
		}

		/// <summary>
		/// Returns null unless both ids are non-null and parse as GUIDs, and the invoker is then
		/// called with a null anchor. For example, a braced or uppercase mailbox GUID is
		/// reformatted by Guid.ToString into lowercase hyphenated form, giving
		/// "mailboxGuid@tenantGuid", or "MBX:mailboxGuid@tenantGuid" when useMbxPrefix is true.
		/// </summary>
		private static string CreateAnchor(string tenantId, string mailboxId, bool useMbxPrefix = false)
		{
			// Don't like it. Don't have a better idea.
			string anchor = null;
			// Make sure we can parse the ID's. Strange errors otherwise.
			if (tenantId != null && mailboxId != null && Guid.TryParse(tenantId, out var tenantGuid) && Guid.TryParse(mailboxId, out var mailboxGuid))
			{
				anchor = $"{mailboxGuid}@{tenantGuid}";
				if (useMbxPrefix)
				{
					anchor = "MBX:" + anchor;
				}
			}
			
			return anchor;
		}
	}
}
