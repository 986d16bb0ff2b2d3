/*
 * Checks a password credential against a managed partition in two stages and reports the outcome
 * as timestamped messages rather than exceptions. The first stage connects to the partition's
 * domain controller with the credential. The second runs a directory-synchronization search over
 * the partition. Each stage stops at its first failure and adds an error item, and a disabled
 * partition or missing password is reported before any connection is attempted. All messages
 * collect in a per-call ValidationContext that ValidateAsync returns as an array.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Extensions;
using Cyverex.ServiceManager.ActiveDirectory.Ldap;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Resources;
using log4net;

namespace Cyverex.ServiceManager.ActiveDirectory;

internal sealed class AdCredentialsValidator : IAdCredentialsValidator
{
    private readonly IConnectionService connectionService;
    private readonly ILog logger;

    public AdCredentialsValidator(IConnectionService connectionService, ILog logger)
    {
        this.logger = logger;
        this.connectionService = connectionService;
    }

    /// <summary>
    /// Full success yields three informational items: connection success, sync search success and
    /// overall validation success.
    /// </summary>
    public async Task<messageItem[]> ValidateAsync(passwordCredential passwordCredential,
        managedPartition partition)
    {
        var context = new ValidationContext
        {
            Partition = partition, Items = new List<messageItem>()
        };

        await ValidatePasswordCredentialAsync(passwordCredential, context);

        return context.Items.ToArray();
    }

    private async Task ValidatePasswordCredentialAsync(passwordCredential passwordCredential,
        ValidationContext context)
    {
        logger.Info("Validating credential identity...");

        // A null partition is not treated as disabled by this check.
        if (context.Partition?.disabled ?? false)
        {
            logger.Info($"Skipping credential check for disabled partition {context.Partition}");
            context.AddItem(severity.warning, Messages.Creds_ManagedsystemDisabled, context.Partition.name);
            return;
        }

        if (passwordCredential.password == null)
        {
            context.AddItem(severity.error, Messages.Creds_AdCredentialPasswordMissing);
            return;
        }

        IConnection session = null;

        try
        {
            // A non-blank preferred DC wins over the DNS host, so preferredDC "dc2" with dnsHost
            // "ad" connects to "dc2".
            var server = string.IsNullOrWhiteSpace(context.Partition.preferredDC)
                ? context.Partition.dnsHost
                : context.Partition.preferredDC;

            session = await connectionService.ConnectAsync(server, passwordCredential.name,
                passwordCredential.password);

            context.AddItem(severity.informational, Messages.Creds_AdConnectionSuccess, context.Partition.name);
        }
        catch (Exception ex)
        {
            // A connection failure becomes an error item carrying the exception message, so the
            // caller never sees the exception.
            logger.WarnFormat("AD connection failed: {0}", ex);
            context.AddItem(severity.error, Messages.Creds_AdConnectionFailed, context.Partition.name, ex.Message);
            return;
        }

        try
        {
            // A null cookie starts a first synchronization pass over the whole partition subtree
            // with all attributes, so success shows the account may run such a search, not merely
            // bind.
            var syncCookie = new DirSyncExRequestControl(null, DirectorySynchronizationOptions.IncrementalValues);

            var query = new SearchRequest(context.Partition.distinguishedName, "(objectClass=*)",
                SearchScope.Subtree,
                "*");

            query.Controls.Add(syncCookie);

            // Errors can arrive inside the response as well as thrown, and both paths report
            // Creds_AdSyncSearchError.
            var result = (await session.ExecuteAsync<SearchResponse>(query)).ToException();

            if (result != null)
            {
                context.AddItem(severity.error, Messages.Creds_AdSyncSearchError, result.Message);
                return;
            }

            context.AddItem(severity.informational, Messages.Creds_AdSyncSearchSuccess);
        }
        catch (Exception ex)
        {
            logger.WarnFormat("Sync search failed: {0}", ex);
            context.AddItem(severity.error, Messages.Creds_AdSyncSearchError, ex.Message);
            return;
        }

        context.AddItem(severity.informational, Messages.Creds_PwdCredValidationSuccess);
    }

    private class ValidationContext
    {
        public managedPartition Partition;
        public List<messageItem> Items;

        /// <summary>
        /// Message templates are filled in with string.Format, and each item is stamped with the
        /// current UTC time.
        /// </summary>
        public void AddItem(severity severity, string message, params object[] args)
        {
            var m = string.Format(message, args);

            Items.Add(new messageItem
            {
                dateTime = DateTime.UtcNow,
                severity = severity,
                message = m
            });
        }
    }
}
