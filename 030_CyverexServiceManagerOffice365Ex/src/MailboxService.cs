/*
 * Runs Exchange PowerShell cmdlets to read and change mailboxes, archives, UM settings, resource
 * booking options and mailbox, recipient and send-on-behalf permissions for one tenant. Each
 * public method opens a session from the factory for the tenant, builds a dictionary whose keys
 * are cmdlet parameter names, runs one or more cmdlets, converts returned objects with ToGraph,
 * and disposes the session when the using block ends. Most methods log failures as warnings and
 * rethrow; the silent lookup and the already-enabled or already-disabled UM cases instead swallow
 * them. The Set*Permissions methods read the current permissions, diff them against the request
 * with IsEqual, and run all removals before all additions in one session. Each single permission
 * change tries the trustee's id first and retries with the trustee's name on some not-found
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Contracts;
using Cyverex.ServiceManager.Office365.Exchange.Contracts.Exceptions;
using Cyverex.ServiceManager.Office365.Exchange.Extensions;
using Cyverex.ServiceManager.PowerShell.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Errors = Cyverex.ServiceManager.Resources.Errors;

namespace Cyverex.ServiceManager.Office365.Exchange
{
  /// <summary>
  /// Holds no per-call state besides the logger and factory, so every call gets its own session and
  /// calls do not share one.
  /// </summary>
  public class MailboxService : IMailboxService
  {
    private readonly ILog logger;
    /// <summary>
    /// Source of tenant sessions; each method disposes the session it creates, so a session never
    /// outlives one public call.
    /// </summary>
    private readonly IExchangeSessionFactory sessionFactory;

    public MailboxService(ILog logger, IExchangeSessionFactory sessionFactory)
    {
      this.logger = logger;
      this.sessionFactory = sessionFactory;
    }

    public async Task<Mailbox> GetMailboxAsync(string tenantId, string userId)
    {
      // Not silent: an empty result raises NotFoundException and any failure is rethrown after
      // logging.
      return await GetMailboxAsync(tenantId, userId, false);
    }

    public async Task<Mailbox> TryGetMailboxAsync(string tenantId, string userId)
    {
      // Silent: returns null both when no mailbox matches and when the lookup throws for any
      // reason, so callers cannot tell those apart.
      return await GetMailboxAsync(tenantId, userId, true);
    }

    /// <summary>
    /// Looks up many mailboxes by directory object id in one session, batching the ids into OR
    /// filters of at most 200 terms per Get-Mailbox call.
    /// </summary>
    public async Task<IEnumerable<Mailbox>> GetMailboxesAsync(string tenantId,
      IEnumerable<string> ids)
    {
      try
      {
        var result = new List<Mailbox>();
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          // The whole id list is logged once, before any batch runs.
          logger.Info($"Getting mailboxes: {string.Join(";", ids)}");

          var skip = 0;
          while (true)
          {
            // Batches advance by the size of the previous chunk; for 450 ids the chunks hold 200,
            // 200 and 50, then skip is 450, the next chunk is empty and the loop ends. An empty id
            // list makes no cmdlet call and returns an empty list.
            var chunk = ids.Skip(skip).Take(200).ToArray();
            if (!chunk.Any()) break;

            // Doubling single quotes keeps a quote inside the quoted filter literal, so an id ab'c
            // becomes 'ab''c'; a null id yields an empty literal ''.
            var filter = string.Join(" -or ", chunk.Select(id => $"ExternalDirectoryObjectId -eq '{id?.Replace("'", "''")}'"));
            var mails = await session.InvokeAsync("Get-Mailbox",
              new Dictionary<string, object>()
              {
                { "Filter", filter }
              });
            // Results are appended in the order the cmdlet returns them and are not matched back
            // to ids, so ids with no mailbox just add nothing and the list can be shorter than the
            // input.
            var objects = mails.Select(m => m.ToGraph<Mailbox>()).ToArray();
            result.AddRange(objects);

            skip += chunk.Length;
          }
        }
        return result;
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to get mailboxes", ex);
        throw;
      }
    }

    /// <summary>
    /// Removes a mailbox; without the permanent flag the call carries only Identity and Confirm, so
    /// the cmdlet's default removal applies.
    /// </summary>
    public async Task DeleteMailboxAsync(string tenantId, string mailboxId, bool permanent)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Deleting mailbox: {mailboxId}");

          // Confirm set to false suppresses the cmdlet's interactive confirmation, which a
          // non-interactive session could not answer.
          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId},
            { "Confirm", false },
          };

          // https://exchange.xml-help.com/cmdlet/Remove-Mailbox/
          if (permanent)
          {
            // PermanentlyDelete is sent only when asked for; it is never sent as false.
            args.Add("PermanentlyDelete", true);
          }

          await session.InvokeAsync("Remove-Mailbox", args);

          // The mailbox should be in a soft deleted state ...
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to remove mailbox. Id: {mailboxId}", ex);
        throw;
      }
    }

    /// <summary>
    /// Enables UM for a mailbox
    /// </summary>
    public async Task EnableUMAsync(string tenantId, string mailboxId, string policy,
      IEnumerable<string> extensions = null, string sipResourceId = null)
    {
      // UmAlreadyEnabledException is caught before the general handler, as C# requires for the
      // more specific type, so enabling twice is logged and treated as done rather than failing.
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Enabling UM {mailboxId}");
          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId },
            { "UMMailboxPolicy", policy },
            { "PinExpired", true },
          };

          // Extensions and SIPResourceIdentifier are sent only when given, so empty values never
          // reach the cmdlet as parameters.
          if (extensions != null && extensions.Any())
          {
            args.Add("Extensions", extensions);
          }

          if (!string.IsNullOrEmpty(sipResourceId))
          {
            args.Add("SIPResourceIdentifier", sipResourceId);
          }

          await session.InvokeAsync("Enable-UMMailbox", args);
        }
      }
      catch (UmAlreadyEnabledException)
      {
        logger.Warn($"UM already enabled. ID: {mailboxId}");
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to enable UM for mailbox {mailboxId}", ex);
        throw;
      }
    }

    /// <summary>
    /// Updates UM for a mailbox
    /// </summary>
    public async Task UpdateUMAsync(string tenantId, string mailboxId, string policy)
    {
      // Changes only the UM mailbox policy; no other UM setting is sent.
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Updating UM policy {mailboxId}");
          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId },
            { "UMMailboxPolicy", policy },
          };
          await session.InvokeAsync("Set-UMMailbox", args);
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to update mailbox UM policy {mailboxId}", ex);
        throw;
      }
    }

    /// <summary>
    /// Disables UM for a mailbox
    /// </summary>
    public async Task DisableUMAsync(string tenantId, string mailboxId)
    {
      // Mirrors EnableUMAsync: UmAlreadyDisabledException is logged and swallowed, every other
      // failure is logged and rethrown.
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Disabling UM {mailboxId}");
          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId },
          };

          await session.InvokeAsync("Disable-UMMailbox", args);
        }
      }
      catch (UmAlreadyDisabledException)
      {
        logger.Warn($"UM already disabled. ID: {mailboxId}");
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to disable UM {mailboxId}", ex);
        throw;
      }
    }

    public async Task UndeleteMailboxAsync(string tenantId, GraphObject deletedMailbox)
    {
      // Both values are read from the deleted-object record; a missing exchangeGuid comes back as
      // Guid.Empty and fails the check below.
      var mailboxExchangeId = deletedMailbox.Get<Guid>("exchangeGuid", Guid.Empty);
      var windowsLiveId = deletedMailbox.Get<string>("windowsLiveId");

      // Fails with NotFoundException before any session is opened when either identifier is
      // missing, since the cmdlet call needs both.
      if (mailboxExchangeId == Guid.Empty || string.IsNullOrEmpty(windowsLiveId))
      {
        logger.Warn($"Unable to undelete mailbox {mailboxExchangeId}. Exchange Guid: {mailboxExchangeId} LiveId: {windowsLiveId}");
        throw new NotFoundException();
      }

      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Undeleting mailbox: {mailboxExchangeId} LiveId: {windowsLiveId}");
          var args = new Dictionary<string, object>()
          {
            { "SoftDeletedObject", mailboxExchangeId},
            { "WindowsLiveID", windowsLiveId},
            { "Confirm", false }
          };

          // https://exchange.xml-help.com/cmdlet/Undo-SoftDeletedMailbox/
          await session.InvokeAsync("Undo-SoftDeletedMailbox", args);
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to undelete mailbox. Id: {mailboxExchangeId}", ex);
        throw;
      }
    }

    /// <summary>
    /// Sends every key of update as a Set-Mailbox parameter, so its keys must be valid cmdlet
    /// parameter names.
    /// </summary>
    public async Task UpdateMailboxAsync(string tenantId, string mailboxId,
      GraphObject update)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Updating mailbox: {mailboxId}");

          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId}
          };

          foreach (var pair in update)
          {
            // Dictionary.Add throws ArgumentException if update also holds an Identity key; that
            // is caught, logged and rethrown below before any cmdlet runs.
            args.Add(pair.Key, pair.Value);
          }

          await session.InvokeAsync("Set-Mailbox", args);
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to update mailbox. Id: {mailboxId}", ex);
        throw;
      }
    }

    /// <summary>
    /// Creates a new mailbox from an inactive one, given its Exchange id, a display name and the
    /// user's sign-in name.
    /// </summary>
    public async Task<Mailbox> ActivateMailboxAsync(string tenantId, string mailboxExchangeId,
      string name, string upn)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Attaching mailbox: {mailboxExchangeId} UPN: {upn} Name: {name}");

          var args = new Dictionary<string, object>()
          {
            { "InactiveMailbox", mailboxExchangeId},
            { "Name", name },
            { "MicrosoftOnlineServicesID", upn },
          };

          // https://learn.microsoft.com/en-us/powershell/module/exchange/new-mailbox?view=exchange-ps#description
          var mailbox = (await session.InvokeAsync("New-Mailbox", args)).FirstOrDefault();
          // Only the first returned object is converted; when the cmdlet returns nothing the
          // method returns null.
          return mailbox?.ToGraph<Mailbox>();
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to attach mailbox. Id: {mailboxExchangeId}", ex);
        throw;
      }
    }

    public async Task<IEnumerable<MailboxPermission>> GetMailboxPermissionsAsync(string tenantId, string userId)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          // The session overload does the real work, so this wrapper and
          // SetMailboxPermissionsAsync share the same inherited-permission filter.
          return await GetMailboxPermissionsAsync(session, userId);
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to get mailbox perimissions " + userId, ex);
        throw;
      }
    }

    /// <summary>
    /// Changes the mailbox type through Set-Mailbox; the type string is passed to the cmdlet
    /// unchecked.
    /// </summary>
    public async Task ConvertAsync(string tenantId, string mailboxId, string type)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Converting mailbox {mailboxId} Type: {type}");
          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId},
            { "Type", type },
          };
          await session.InvokeAsync("Set-Mailbox", args);
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to convert mailbox {mailboxId}", ex);
        throw;
      }
    }

    public async Task AddMailboxPermissionsAsync(string tenantId, string userId,
      IEnumerable<MailboxPermission> permissions)
    {
      // No catch here: each change is logged by UpdateMailboxPermissionsAsync, and the loop stops
      // at the first failure while earlier changes stay applied.
      using (var session = await sessionFactory.CreateAsync(tenantId))
      {
        foreach (var item in permissions)
        {
          await UpdateMailboxPermissionsAsync(session, userId, "Add-MailboxPermission", item);
        }
      }
    }

    public async Task RemoveMailboxPermissionsAsync(string tenantId, string userId,
      IEnumerable<MailboxPermission> permissions)
    {
      using (var session = await sessionFactory.CreateAsync(tenantId))
      {
        foreach (var item in permissions)
        {
          await UpdateMailboxPermissionsAsync(session, userId, "Remove-MailboxPermission", item);
        }
      }
    }

    public async Task SetMailboxPermissionsAsync(string tenantId, string userId,
      IEnumerable<MailboxPermission> permissions)
    {
      try
      {
        // A null request counts as empty, so every current non-inherited permission is removed.
        var requested = permissions ?? Array.Empty<MailboxPermission>();
        IEnumerable<MailboxPermission> current;
        MailboxPermission[] removed;
        MailboxPermission[] added;
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          // current holds only non-inherited entries, so inherited permissions are never removed
          // by this diff.
          current = await GetMailboxPermissionsAsync(session, userId);

          // Example: current {A, B} and requested {B, C} give removed {A} and added {C}; B is left
          // untouched, so repeating the same request makes no changes.
          removed = current
            .Where(p => !requested.Any(r => r.IsEqual(p)))
            .ToArray();
          added = requested
            .Where(p => !current.Any(r => r.IsEqual(p)))
            .ToArray();

          // Removals run before additions, all in the same session.
          if (removed.Any())
          {
            logger.Info($"Removing mailbox permissions: {userId}");
            foreach (var perm in removed)
            {
              await UpdateMailboxPermissionsAsync(session, userId, "Remove-MailboxPermission", perm);
            }
          }

          if (added.Any())
          {
            logger.Info($"Adding mailbox permissions: {userId}");
            foreach (var perm in added)
            {
              await UpdateMailboxPermissionsAsync(session, userId, "Add-MailboxPermission", perm);
            }
          }
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to update mailbox perimissions " + userId, ex);
        throw;
      }
    }

    public async Task<IEnumerable<RecipientPermission>> GetRecipientPermissionsAsync(string tenantId, string userId)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          return await GetRecipientPermissionAsync(session, userId);
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to get permissions " + userId, ex);
        throw;
      }
    }

    public async Task AddRecipientPermissionsAsync(string tenantId, string userId,
      IEnumerable<RecipientPermission> permissions)
    {
      // Same per-item pattern as AddMailboxPermissionsAsync: no catch of its own, stops at the
      // first failure that escapes the helper.
      using (var session = await sessionFactory.CreateAsync(tenantId))
      {
        foreach (var item in permissions)
        {
          await UpdateRecipientPermissionAsync(session, userId, item, "Add-RecipientPermission");
        }
      }
    }

    public async Task RemoveRecipientPermissionsAsync(string tenantId, string userId,
      IEnumerable<RecipientPermission> permissions)
    {
      using (var session = await sessionFactory.CreateAsync(tenantId))
      {
        foreach (var item in permissions)
        {
          await UpdateRecipientPermissionAsync(session, userId, item, "Remove-RecipientPermission");
        }
      }
    }

    public async Task SetRecipientPermissionsAsync(string tenantId, string userId,
      IEnumerable<RecipientPermission> permissions)
    {
      try
      {
        // A null request counts as empty, so every current recipient permission is removed.
        var requested = permissions ?? Array.Empty<RecipientPermission>();
        IEnumerable<RecipientPermission> current;
        RecipientPermission[] removed;
        RecipientPermission[] added;
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          current = await GetRecipientPermissionAsync(session, userId);

          // Same diff as SetMailboxPermissionsAsync, but Get-RecipientPermission results are not
          // filtered, so every returned entry takes part.
          removed = current
            .Where(p => !requested.Any(r => r.IsEqual(p)))
            .ToArray();
          added = requested
            .Where(p => !current.Any(r => r.IsEqual(p)))
            .ToArray();

          if (removed.Any())
          {
            logger.Info("Removing recipient permissions: " + userId);
            foreach (var perm in removed)
            {
              await UpdateRecipientPermissionAsync(session, userId, perm, "Remove-RecipientPermission");
            }
          }

          if (added.Any())
          {
            logger.Info("Adding recipient  permissions: " + userId);
            foreach (var perm in added)
            {
              await UpdateRecipientPermissionAsync(session, userId, perm, "Add-RecipientPermission");
            }
          }
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to update recipient permissions " + userId, ex);
        throw;
      }
    }

    public async Task SetOnBehalfPermissionsAsync(string tenantId, string userId,
      IEnumerable<string> recipients)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Updating onbehalf permissions: {string.Join(";", recipients ?? Array.Empty<string>())} User: {userId}");
          var args = new Dictionary<string, object>()
          {
            { "Identity", userId },
            { "GrantSendOnBehalfTo", recipients == null || !recipients.Any() ? null : recipients.ToArray() },
          };
          await session.InvokeAsync("Set-Mailbox", args);
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to update onbehalf permissions " + userId, ex);
        throw;
      }
    }

    /// <summary>
    /// Archive true makes Enable-Mailbox act on the archive of an existing mailbox; ArchiveName is
    /// sent only when non-empty.
    /// </summary>
    public async Task EnableArchiveAsync(string tenantId, string mailboxId, string archiveName)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Enabling mailbox: {mailboxId} Archive: {archiveName}");
          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId },
            { "Confirm", false },
            { "Archive", true },
          };
          if (!string.IsNullOrEmpty(archiveName))
          {
            args.Add("ArchiveName", archiveName);
          }
          await session.InvokeAsync("Enable-Mailbox", args);
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to enable mailbox. Id: {mailboxId}", ex);
        throw;
      }
    }

    public async Task DisableArchiveAsync(string tenantId, string mailboxId)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info($"Disabling mailbox archive: {mailboxId}");

          // Archive true scopes Disable-Mailbox to the archive; Confirm false suppresses the
          // prompt.
          var args = new Dictionary<string, object>()
          {
            { "Identity", mailboxId },
            { "Confirm", false },
            { "Archive", true },
          };
          // https://learn.microsoft.com/en-us/powershell/module/exchange/disable-mailbox?view=exchange-ps
          await session.InvokeAsync("Disable-Mailbox", args);
        }
      }
      catch (Exception ex)
      {
        logger.Warn($"Failed to disable mailbox. Id: {mailboxId}", ex);
        throw;
      }
    }

    /// <summary>
    /// Shared lookup behind GetMailboxAsync and TryGetMailboxAsync; silent picks between throwing
    /// and returning null.
    /// </summary>
    private async Task<Mailbox> GetMailboxAsync(string tenantId, string userId, bool silent)
    {
      try
      {
        using (var session = await sessionFactory.CreateAsync(tenantId))
        {
          logger.Info("Getting mailbox: " + userId);
          var mailboxes = await session.InvokeAsync("Get-Mailbox",
            new Dictionary<string, object>()
            {
              { "Identity", userId },
            }
          );

          if (!mailboxes.Any())
          {
            if (silent == false)
            {
              // This throw is inside the try, so it passes through the catch below: it is logged
              // as a warning and then rethrown because silent is false.
              throw new NotFoundException(Errors.Exchange_MailboxNotFound, userId);
            }
            return null;
          }
          return mailboxes.First().ToGraph<Mailbox>();
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to get a mailbox. Id: " + userId, ex);
        // When silent, every exception is swallowed after logging and control falls through to
        // return null.
        if (silent == false)
        {
          throw;
        }
      }
      return null;
    }

    private async Task<IEnumerable<MailboxPermission>> GetMailboxPermissionsAsync(
      IExchangeSession session, string userId)
    {
      try
      {
        logger.Info("Getting mailbox permissions: " + userId);
        var perms = await session.InvokeAsync("Get-MailboxPermission",
          new Dictionary<string, object>()
          {
            { "Identity", userId }
          });
        // Inherited entries are dropped so callers and the Set diff see only permissions granted
        // on this mailbox.
        return perms.Select(m => m.ToGraph<MailboxPermission>())
          .Where(item =>
          {
            return !item.isInherited;
          })
          .ToArray();
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to get mailbox perimissions " + userId, ex);
        throw;
      }
    }

    private async Task<IEnumerable<RecipientPermission>> GetRecipientPermissionAsync(
      IExchangeSession session, string userId)
    {
      try
      {
        logger.Info("Getting recipient permissions: " + userId);
        var perms = await session.InvokeAsync("Get-RecipientPermission",
          new Dictionary<string, object>()
          {
            { "Identity", userId }
          });
        // Unlike the mailbox list, nothing is filtered, so every returned entry is kept.
        return perms.Select(m => m.ToGraph<RecipientPermission>()).ToArray();
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to get recipient perimissions " + userId, ex);
        throw;
      }
    }

    /// <summary>
    /// https://learn.microsoft.com/en-us/powershell/module/exchange/add-recipientpermission?view=exchange-ps
    /// https://learn.microsoft.com/en-us/powershell/module/exchange/remove-recipientpermission?view=exchange-ps
    /// </summary>
    private async Task UpdateRecipientPermissionAsync(IExchangeSession session,
      string userId, RecipientPermission perm, string cmdlet)
    {
      try
      {
        // Note: trustee by guid does not work in this case. We need UPN or user Alias.
        await UpdateRecipientPermissionImplAsync(session, userId, perm, cmdlet, false);
      }
      catch (NotFoundException ex)
      {
        // A not-found message that names the mailbox means the mailbox itself is missing, so
        // retrying with another trustee form would not help and the error is rethrown.
        if (ex.Message is not null && ex.Message.Contains(userId))
        {
          // The mailbox should still exists ...
          throw;
        }
        logger.Warn("Failed to update recipient perimissions by id. User: " + userId, ex);
        // The trustee may have an invalid UPN -> try with trustee name (Alias)
        try
        {
          // Second try uses trusteeName; a NotFoundException here is only logged, so this
          // permission is skipped and the caller's loop goes on, while any other exception
          // propagates.
          await UpdateRecipientPermissionImplAsync(session, userId, perm, cmdlet, true);
        }
        catch (NotFoundException ex2)
        {
          // Probably just a site
          logger.Warn("Failed to update recipient perimissions by name. User: " + userId, ex2);
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to update recipient perimissions " + userId, ex);
        throw;
      }
    }

    private async Task UpdateRecipientPermissionImplAsync(IExchangeSession session,
      string userId, RecipientPermission perm, string cmdlet, bool useName)
    {
      // AccessRights is always SendAs; useName picks trusteeName over trustee as the Trustee
      // value.
      var args = new Dictionary<string, object>()
      {
        { "Identity", userId },
        { "Confirm", false },
        { "Trustee", useName ? perm.trusteeName : perm.trustee },
        { "AccessRights", "SendAs" }
      };
      await session.InvokeAsync(cmdlet, args);
    }

    private async Task UpdateMailboxPermissionsAsync(IExchangeSession session, string userId,
      string cmdlet, MailboxPermission permission)
    {
      try
      {
        // Same retry scheme as UpdateRecipientPermissionAsync, with userName standing in for user
        // on the second attempt.
        await UpdateMailboxPermissionsImplAsync(session, userId, cmdlet, permission, false);
      }
      catch (NotFoundException ex)
      {
        if (ex.Message is not null && ex.Message.Contains(userId))
        {
          // The mailbox should still exists ...
          throw;
        }
        logger.Warn("Failed to update mailbox perimissions by id. User: " + userId, ex);
        try
        {
          await UpdateMailboxPermissionsImplAsync(session, userId, cmdlet, permission, true);
        }
        catch (NotFoundException ex2)
        {
          // Probably just a site
          logger.Warn("Failed to update mailbox perimissions by name. User: " + userId, ex2);
        }
      }
      catch (Exception ex)
      {
        logger.Warn("Failed to update mailbox perimissions " + userId, ex);
        throw;
      }
    }

    private async Task UpdateMailboxPermissionsImplAsync(IExchangeSession session, string userId,
      string cmdlet, MailboxPermission permission, bool useName)
    {
      // * For better compatibility we need to try to use name .
      // Possible target perm object values include the following:
      // - Alias
      // - UPN
      // - Windows Legacy DN
      // - Canonical DN
      // - LegacyExchangeDN
      var args = new Dictionary<string, object>()
      {
        { "Identity", userId },
        { "Confirm", false },
        { "User", useName ? permission.userName : permission.user },
        { "AccessRights", string.Join(",", permission.accessRights) },
        { "InheritanceType", permission.inheritanceType },
        { "Deny", permission.deny }
      };
      await session.InvokeAsync(cmdlet, args);
    }

    /// <summary>
    /// Reads calendar processing settings and converts the first result into a Mailbox; there is no
    /// try/catch, so silent affects only the empty-result case and other failures propagate
    /// unlogged.
    /// </summary>
    public async Task<Mailbox> GetResourceMailboxAsync(string tenantId, string mailboxId, bool silent)
    {
      using (var session = await sessionFactory.CreateAsync(tenantId))
      {
        logger.Info($"Getting calendar processing options for resource mailbox: {mailboxId}");
        var mailboxes = await session.InvokeAsync("Get-CalendarProcessing",
          new Dictionary<string, object>()
          {
            { "Identity", mailboxId },
          }
        );

        if (!mailboxes.Any())
        {
          if (silent == false)
          {
            throw new NotFoundException(Errors.Exchange_MailboxNotFound, mailboxId);
          }
          return null;
        }
        return mailboxes.First().ToGraph<Mailbox>();
      }
    }

    public async Task SetResourceMailboxBookingOptionsAsync(string tenantId, string mailboxId,
      IDictionary<string, object> options)
    {
      using (var session = await sessionFactory.CreateAsync(tenantId))
      {
        logger.Info($"Setting calendar processing options for the resource mailbox: {mailboxId}");
        // The caller's options are copied, so the dictionary passed in is left unchanged; an
        // Identity key already present in options makes the initializer's Add throw
        // ArgumentException before the cmdlet runs.
        var opts = new Dictionary<string, object>(options)
        {
          { "Identity", mailboxId },
        };
        await session.InvokeAsync("Set-CalendarProcessing", opts);
      }
    }
  }
}
