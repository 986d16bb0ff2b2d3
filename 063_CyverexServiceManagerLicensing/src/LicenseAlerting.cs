/*
 * Turns a ProductLicenseInfo snapshot into at most one license system alert and dismisses the
 * other license alerts. Each alert kind is marked by a fixed tag stored as the alert's metadata,
 * and allTags is the full set used for dismissal. NotifyAsync serializes calls and picks a create
 * routine through CheckAlertsAsync. Most create routines return early when an alert with their tag
 * is already active; otherwise they dismiss the other tagged alerts and create their own. The two
 * expiring routines dismiss first and refresh an existing alert's text in place instead. When no
 * case matches, every tagged alert is dismissed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using log4net;

using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;

namespace Cyverex.ServiceManager.Licensing
{
    public class LicenseAlerting : ILicenseAlerting
    {
        /// <summary>
        /// Days-before-expiry threshold below which a valid paid or trial license gets a reminder
        /// alert.
        /// </summary>
        private const int reminderdays = 15;
        /// <summary>
        /// Metadata values that mark the alerts this class owns; lookups and dismissals match on
        /// them, so changing one orphans any alerts already stored with the old value.
        /// </summary>
        private const string activateTag = "CA8A4C57-B77E-4884-9549-2F51692FBCA0";
        private const string trialAboutExpireTag = "B56996BB-4DA9-4BEF-BCE7-56445ECA84F4";
        private const string trialExpiredTag = "BEFE0855-F241-49E5-9A19-2668B173A7B7";
        private const string aboutExpireTag = "7883984D-28ED-4096-91B8-8083AB9106E5";
        private const string subscriptionExpiredTag = "5D06025B-235B-4D61-B9CC-9B8EBC7FEB37";
        private const string overusedTag = "F8579329-9B41-421C-89D5-DCFA19EA87BD";
        private const string errorTag = "35AB3D5B-4665-40F5-9F57-6BC71D0D4CC8";
        private readonly ILog logger;
        private readonly IHistoryService historyService;
        private readonly ILicenseUrls licenseUrls;
        /// <summary>
        /// Every tag above; dismissal filters are built by removing at most one tag from this set.
        /// </summary>
        private readonly string[] allTags;
        private readonly ISystemAlertsService systemAlertsService;
        private readonly IAlertActionsBuilder alertActionsBuilder;
        /// <summary>
        /// Allows one NotifyAsync at a time, so the check, dismiss and create steps of two calls
        /// cannot interleave and create duplicate alerts.
        /// </summary>
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        public LicenseAlerting(ILog logger,
            ILicenseUrls licenseUrls,
            ISystemAlertsService systemAlertsService,
            IAlertActionsBuilder alertActionsBuilder,
            IHistoryService historyService)
        {
            this.logger = logger;
            this.licenseUrls = licenseUrls;
            this.historyService = historyService;
            this.systemAlertsService = systemAlertsService;
            this.alertActionsBuilder = alertActionsBuilder;
            this.allTags = new[]
            {
                activateTag,
                trialAboutExpireTag,
                trialExpiredTag,
                aboutExpireTag,
                subscriptionExpiredTag,
                overusedTag,
                errorTag
            };
        }

        /// <summary>
        /// Failures are logged as warnings and never rethrown, so a failed alert update does not
        /// reach the caller. Release sits in finally so a failure cannot leave the semaphore held.
        /// </summary>
        public async Task NotifyAsync(ProductLicenseInfo productInfo)
        {
            await locker.WaitAsync();

            try
            {
                await CheckAlertsAsync(productInfo).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to process alerts", ex);
            }
            finally
            {
                _ = locker.Release();
            }
        }
        /// <summary>
        /// Exactly one task is chosen per call. Any state or status combination without a matching
        /// branch falls through to dismissing all tagged alerts.
        /// </summary>
        private async Task CheckAlertsAsync(ProductLicenseInfo productInfo)
        {
            logger.Info($"Checking product state. {productInfo.State} {productInfo.LicenseStatus}");

            Task alertTask = null;
            if (productInfo.State == productState.notLicensed)
            {
                // An unlicensed product raises the activation alert only once some systems have
                // been collected; with none, all license alerts are dismissed.
                IEnumerable<string> collectedInstances = await historyService.GetCollectedSystemsAsync().ConfigureAwait(false);
                if (collectedInstances.Any())
                {
                    alertTask = CreateActivationAlertAsync();
                }
            }
            else if (productInfo.State == productState.restricted)
            {
                if (productInfo.LicenseStatus == subscriptionStatus.deactivated)
                {
                    alertTask = CreateErrorAlertAsync();
                }
                else if (productInfo.LicenseStatus == subscriptionStatus.expired)
                {
                    if (productInfo.LicenseType == subscriptionType.trial)
                    {
                        alertTask = CreateTrialExpiredAlertAsync();
                    }
                    else
                    {
                        alertTask = CreateSubscriptionExpiredAlertAsync();
                    }
                }
                else if (productInfo.LicenseStatus == subscriptionStatus.overused)
                {
                    alertTask = CreateSubscriptionOverusedAlertAsync();
                }
            }
            else if (productInfo.State == productState.valid)
            {
                if (productInfo.ExpirationDateTime != null && productInfo.ExpirationDateTime > DateTime.UtcNow)
                {
                    // Only reached when the expiry lies in the future; expired licenses are
                    // handled by the restricted branch.
                    double daysRemaining = (productInfo.ExpirationDateTime.Value - DateTime.UtcNow).TotalDays;
                    if (daysRemaining < reminderdays)
                    {
                        if (productInfo.LicenseType == subscriptionType.paid)
                        {
                            // The cast truncates, so 14.7 remaining days is shown as 14 and
                            // anything under one day as 0.
                            alertTask = CreateSubscriptionExpiringAlertAsync((int)daysRemaining);
                        }
                        else if (productInfo.LicenseType == subscriptionType.trial)
                        {
                            alertTask = CreateTrialExpiringAlertAsync((int)daysRemaining);
                        }
                    }
                }

                // A free license never matches the expiring cases, so it always gets here. Every
                // tagged alert except the trial-expired one is dismissed, which keeps that alert
                // visible.
                if (alertTask == null && productInfo.LicenseType == subscriptionType.free)
                {
                    alertTask = DismissAsync(trialExpiredTag);
                }
            }

            if (alertTask == null)
            {
                alertTask = DismissAsync(null);
            }

            // Awaited only here, so an exception from the chosen routine surfaces once and is
            // caught in NotifyAsync.
            await alertTask.ConfigureAwait(false);
        }

        private Task<systemAlert> CheckActiveAlertAsync(string meta)
        {
            return systemAlertsService.GetLastActiveAsync(meta);
        }

        /// <summary>
        /// When the activation alert is already active, the method returns before dismissing
        /// anything, so other tagged alerts left from earlier calls stay as they are.
        /// </summary>
        private async Task CreateActivationAlertAsync()
        {
            systemAlert alert = await CheckActiveAlertAsync(activateTag).ConfigureAwait(false);
            if (alert != null)
            {
                return;
            }

            await DismissAsync(activateTag).ConfigureAwait(false);

            _ = await systemAlertsService.CreateAsync(Messages.License_AlertActivateSubscription,
                alertActionsBuilder.BuildCustomAction(licenseUrls.ActivationForm,
                    Messages.License_AlertActionActivate),
                severity.medium, dimissable: false, metadata: activateTag).ConfigureAwait(false);
        }

        private async Task CreateTrialExpiredAlertAsync()
        {
            systemAlert alert = await CheckActiveAlertAsync(trialExpiredTag).ConfigureAwait(false);
            if (alert != null)
            {
                return;
            }

            await DismissAsync(trialExpiredTag).ConfigureAwait(false);
            // Of the calls shown, only this one passes sendToChannels: true.
            _ = await systemAlertsService.CreateAsync(Messages.License_AlertTrialExpired,
                alertActionsBuilder.BuildExternalLink(licenseUrls.SalesLink.url,
                Messages.License_AlertActionBuySubcription),
                severity.medium, sendToChannels: true, dimissable: false, metadata: trialExpiredTag).ConfigureAwait(false);
        }

        private async Task CreateErrorAlertAsync()
        {
            var alert = await CheckActiveAlertAsync(errorTag).ConfigureAwait(false);
            if (alert != null)
            {
                return;
            }

            await DismissAsync(errorTag).ConfigureAwait(false);
            _ = await systemAlertsService.CreateAsync(Messages.License_AlertSubscriptionError,
                    alertActionsBuilder.BuildGraphReference(GraphPath.Subscriptions,
                    Messages.License_AlertActionReviewLicense),
                    severity.high,
                    dimissable: false, metadata: errorTag)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Dismisses the other tagged alerts before looking up its own, so a stale alert of another
        /// kind goes even when this one already exists.
        /// </summary>
        private async Task CreateTrialExpiringAlertAsync(int days)
        {
            await DismissAsync(trialAboutExpireTag)
                    .ConfigureAwait(false);

            string subject = string.Format(Messages.License_AlertTrialAboutExpireSubscription, days);

            systemAlert alert = await CheckActiveAlertAsync(trialAboutExpireTag).ConfigureAwait(false);
            if (alert != null)
            {
                // The subject embeds the day count. An existing alert is updated in place when the
                // count changes (for example from 10 to 9), and a second alert is never created.
                if (alert.subject != subject)
                {
                    await systemAlertsService.UpdateAsync(alert.GetId(),
                        subject)
                    .ConfigureAwait(false);
                }

                return;
            }

            _ = await systemAlertsService.CreateAsync(subject,
                                alertActionsBuilder.BuildExternalLink(licenseUrls.SalesLink.url,
                                Messages.License_AlertActionBuySubcription),
                                severity.medium,
                                dimissable: false, metadata: trialAboutExpireTag)
                              .ConfigureAwait(false);
        }

        private async Task CreateSubscriptionExpiringAlertAsync(int days)
        {
            await DismissAsync(aboutExpireTag)
                    .ConfigureAwait(false);

            // Same flow as the trial-expiring case, with the paid-subscription message, tag and
            // renew action.
            string title = string.Format(Messages.License_AlertAboutExpireSubscription, days);

            systemAlert alert = await CheckActiveAlertAsync(aboutExpireTag).ConfigureAwait(false);
            if (alert != null)
            {
                if (alert.subject != title)
                {
                    await systemAlertsService.UpdateAsync(alert.GetId(),
                        title)
                    .ConfigureAwait(false);
                }

                return;
            }

            _ = await systemAlertsService.CreateAsync(title,
                                alertActionsBuilder.BuildExternalLink(licenseUrls.SalesLink.url,
                                Messages.License_AlertActionRenewSubcription),
                                severity.medium,
                                sendToChannels: false,
                                dimissable: false, metadata: aboutExpireTag)
                              .ConfigureAwait(false);
        }

        private async Task CreateSubscriptionExpiredAlertAsync()
        {
            systemAlert alert = await CheckActiveAlertAsync(subscriptionExpiredTag).ConfigureAwait(false);
            if (alert != null)
            {
                return;
            }

            // Equivalent to DismissAsync(subscriptionExpiredTag): it clears every other tagged
            // alert before creating this one.
            await systemAlertsService.DismissByMetaAsync(allTags.Except(new[] { subscriptionExpiredTag })).ConfigureAwait(false);

            _ = await systemAlertsService.CreateAsync(Messages.License_AlertSubscriptionExpired,
                    alertActionsBuilder.BuildExternalLink(licenseUrls.SalesLink.url,
                    Messages.License_AlertActionRenewSubcription),
                    severity.high,
                    dimissable: false, metadata: subscriptionExpiredTag)
                .ConfigureAwait(false);
        }

        private async Task CreateSubscriptionOverusedAlertAsync()
        {
            systemAlert alert = await CheckActiveAlertAsync(overusedTag).ConfigureAwait(false);
            if (alert != null)
            {
                return;
            }

            // Same exclusion pattern, keeping only the overused alert.
            await systemAlertsService.DismissByMetaAsync(allTags.Except(new[] { overusedTag })).ConfigureAwait(false);

            _ = await systemAlertsService.CreateAsync(Messages.License_AlertOverused,
                    alertActionsBuilder.BuildGraphReference(GraphPath.Subscriptions,
                    Messages.License_AlertActionReviewLicense),
                    severity.high,
                    dimissable: false, metadata: overusedTag)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Passing null dismisses every tagged alert. A tag dismisses all the others and leaves
        /// alerts with that tag in place.
        /// </summary>
        private Task DismissAsync(string exclude)
        {
            IEnumerable<string> filter = exclude != null ? allTags.Where(l => l != exclude) : allTags;
            return systemAlertsService.DismissByMetaAsync(filter);
        }
    }
}
