/*
 * Manages the product license lifecycle: starting trial and freeware onboarding, activating by
 * code, importing license data, prolonging trials, reporting leads and computing the current
 * product state. Trial and freeware run in two steps: the start methods only record contacts and a
 * started state in product settings, and ActivateAsync later allocates the matching license once
 * the supplied code equals the meta service token. Each path that allocates a new license goes
 * through the private ImportAsync, which updates the sole existing subscription or creates a new
 * one and tries to batch-delete the previous ones. Afterwards settings are updated and the lead
 * service is notified, while GetMajorSubscriptionAsync picks the subscription that drives product
 * state.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Licensing
{
    /// <summary>
    /// Serves both as the licensing API and as a startup task, so InitializeAsync runs the
    /// subscription cleanup and the first license alert.
    /// </summary>
    public class LicensingService : ILicensingService, IInitializationTask
    {
        private readonly ILog logger;
        private readonly ILicenseReader licenseReader;
        private readonly IRequestService requestService;
        private readonly ILeadService leadService;
        private readonly ILicenseMetaService licenseMeta;
        private readonly IProductSettings productSettings;
        private readonly ISubscriptionService subscriptionService;
        private readonly ILicenseAlerting licenseAlerting;
        private readonly TimeSpan gracePeriod = TimeSpan.Zero;
        private readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Constructor
        /// </summary>
        public LicensingService(
            ILog logger,
            ILicenseReader licenseReader,
            ILeadService leadService,
            IProductSettings productSettings,
            ILicenseMetaService licenseMeta,
            ILicenseAlerting licenseAlerting,
            IRequestService requestService,
            ISubscriptionService subscriptionService)
        {
            this.logger = logger;
            this.licenseReader = licenseReader;
            this.requestService = requestService;
            this.leadService = leadService;
            this.licenseMeta = licenseMeta;
            this.productSettings = productSettings;
            this.subscriptionService = subscriptionService;
            this.licenseAlerting = licenseAlerting;
        }

        /// <inheritdoc cref="ILicensingService.StartTrialAsync(string, string?)" />
        public async Task StartTrialAsync(string email, string? company)
        {
            // The trial can be started only while settings still report TrialAvaiable; otherwise
            // the persisted key and state are logged before refusing.
            var l = await productSettings.GetAsync();
            if (!l.TrialAvaiable)
            {
                logger.Info($"Product state: {l.KeyPersisted} {l.State}");
                throw new LicenseException(Errors.License_TrialAlreadyActivated);
            }

            logger.Info("Starting trial: " + email);
            // Company falls back to the email, so a null company still yields a filled contact
            // record.
            var contacts = new LicenseContacts
            {
                Email = email,
                Company = company ?? email
            };
            await leadService.ActivateTrialAsync(contacts);
            // No license is allocated here; the trialStarted state is what ActivateAsync later
            // looks for to allocate the trial.
            await productSettings.UpdateAsync(contacts, activationState.trialStarted);
        }

        /// <inheritdoc cref="ILicensingService.PromoteTrialAsync" />
        public async Task PromoteTrialAsync()
        {
            var current = await GetMajorSubscriptionAsync();
            // A null subscription also fails this check, so promotion needs an existing free
            // subscription, not just the absence of one.
            if (current?.type != subscriptionType.free)
            {
                throw new LicenseException(Errors.License_TrialConditionsNotMet);
            }

            var l = await productSettings.GetAsync();
            if (!l.TrialAvaiable)
            {
                logger.Info($"Product state: {l.KeyPersisted} {l.State}");
                throw new LicenseException(Errors.License_TrialAlreadyActivated);
            }

            // Contacts come from the current free license first and fall back to those stored in
            // settings.
            var contacts = licenseReader.GetContacts(current) ?? l.Contacts;
            logger.Info("Promoting trial: " + contacts?.Email);
            var licenseData = licenseReader.AllocateTrial(contacts);
            // Order matters: the trial is installed before settings move to valid and the key is
            // saved, so a failed import leaves settings untouched.
            await ImportAsync(licenseData);
            await productSettings.UpdateAsync(contacts, activationState.valid);
            productSettings.SaveKey();
            await UpdateLeadAsync("InstallKey", "TRIAL-GUARD", contacts);
        }

        /// <inheritdoc cref="ILicensingService.StartFreewareAsync(string, string?)" />
        public async Task StartFreewareAsync(string email, string? company)
        {
            var l = await productSettings.GetAsync();
            // A product that is already valid is only logged, not blocked, so freeware can still
            // be started over it.
            if (l.State == activationState.valid)
            {
                logger.Warn($"Product state: {l.State}");
            }

            logger.Info("Starting freeware: " + email);

            var contacts = new LicenseContacts
            {
                Email = email,
                Company = company ?? email
            };
            await leadService.ActivateFreewareAsync(contacts);
            await productSettings.UpdateAsync(contacts, activationState.freewareStarted);
        }

        /// <inheritdoc cref="ILicensingService.CheckEmailAsync(string)" />
        public async Task CheckEmailAsync(string email)
        {
            logger.Info("CheckEmailAsync: " + email);
            await leadService.CheckEmailAsync(email);
        }

        /// <inheritdoc cref="ILicensingService.ActivateAsync(string)" />
        public async Task ActivateAsync(string code)
        {
            // The code must equal the token from the meta service exactly; any mismatch is
            // rejected as a bad request before settings are read.
            bool valid = code == await licenseMeta.GetTokenAsync();
            if (!valid)
            {
                logger.Warn("Activation code is invalid: " + code);
                throw new BadRequestException(Errors.Licensing_InvalidCode);
            }

            var activationSettings = await productSettings.GetAsync();
            string? leadSource = null;
            subscription? allocated = null;

            // Defaults to the current state, but it is only used when one of the two started
            // states below sets an allocated license.
            var completionState = activationSettings.State;
            // Example: with state trialStarted the trial is allocated and the completion state
            // becomes valid; with freewareStarted the freeware license is allocated and it becomes
            // freewareValid.
            if (activationSettings.State == activationState.trialStarted)
            {
                if (!activationSettings.TrialAvaiable)
                {
                    logger.Warn($"Product state: {activationSettings.KeyPersisted} {activationSettings.State}");
                    throw new LicenseException(Errors.License_TrialAlreadyActivated);
                }

                logger.Info("Activating trial");
                allocated = licenseReader.AllocateTrial(activationSettings.Contacts);
                leadSource = "TRIAL-GUARD";
                completionState = activationState.valid;
            }

            if (activationSettings.State == activationState.freewareStarted)
            {
                logger.Info("Activating freeware");
                allocated = licenseReader.AllocateFreeware(activationSettings.Contacts);
                leadSource = "FREE-GUARD";
                completionState = activationState.freewareValid;
            }

            // Any other state, or an allocator returning null, leaves nothing allocated and ends
            // here with a generation error.
            if (allocated is null)
            {
                throw new LicenseException(Errors.License_LicenseGenerationFailed);
            }

            await ImportAsync(allocated);
            // Contacts are passed as null here, unlike the start methods, which supplied them.
            await productSettings.UpdateAsync(null, completionState);
            // The key is saved only for trial licenses, so freeware activation leaves it unsaved.
            if (allocated.type == subscriptionType.trial)
            {
                productSettings.SaveKey();
            }

            await UpdateLeadAsync("InstallKey", leadSource, activationSettings.Contacts);
        }

        /// <inheritdoc cref="ILicensingService.SwitchToFreewareAsync" />
        public async Task SwitchToFreewareAsync()
        {
            // Every failure, including a generation error, is caught and only logged, so callers
            // cannot tell whether the switch happened.
            try
            {
                var activationSettings = await productSettings.GetAsync();
                logger.Info("Switching to freeware");
                // Settings may be null here, in which case the allocator and lead update get null
                // contacts.
                var allocated = licenseReader.AllocateFreeware(activationSettings?.Contacts);
                if (allocated == null)
                {
                    throw new LicenseException(Errors.License_LicenseGenerationFailed);
                }

                await ImportAsync(allocated);
                await productSettings.UpdateAsync(null, activationState.freewareValid);
                await UpdateLeadAsync("InstallKey", "FREE-GUARD", activationSettings?.Contacts);
            }
            catch (Exception ex)
            {
                logger.Error("Unable to switch to freeware", ex);
            }
        }

        /// <inheritdoc cref="ILicensingService.ImportAsync(string)" />
        public async Task<subscription> ImportAsync(string licenseData)
        {
            logger.Info("Importing a license");
            // Raw license data is turned into a subscription, imported, and its embedded contacts
            // drive both the settings update and the lead source LICENSE-KEY.
            var allocated = licenseReader.Allocate(licenseData);
            var imported = await ImportAsync(allocated);
            var contacts = licenseReader.GetContacts(allocated);
            await productSettings.UpdateAsync(contacts, activationState.valid);
            await UpdateLeadAsync("InstallKey", "LICENSE-KEY", contacts);
            return imported;
        }

        /// <inheritdoc cref="ILicensingService.UpdateLeadAsync" />
        public async Task UpdateLeadAsync()
        {
            // Returns quietly when no known-product subscription exists.
            var subscription = await GetMajorSubscriptionAsync();
            if (subscription == null)
            {
                return;
            }

            // Only trial subscriptions report as TRIAL-GUARD; free, freeware and paid ones all
            // report as LICENSE-KEY.
            string source = subscription.type == subscriptionType.trial ? "TRIAL-GUARD" : "LICENSE-KEY";
            var contacts = licenseReader.GetContacts(subscription);
            // The report time is stamped only when the lead service accepted the update; a failed
            // telemetry call alone does not block it.
            if (await UpdateLeadAsync("InstallKey", source, contacts))
            {
                await requestService.UpdateAsync(
                    GraphPath.Build(GraphPath.Subscriptions, subscription.GetId()!),
                    new subscription { lastReportDateTime = DateTime.UtcNow }, true, ExecutionFlow.RetryOnly);
            }
        }

        /// <inheritdoc cref="ILicensingService.UpdateTrialAsync" />
        public async Task UpdateTrialAsync()
        {
            var allLicenses = await GetSubscriptionsAsync();
            // Only trial subscriptions that carry license data are prolonged.
            var trials = allLicenses.Where(l => l.licenseData != null && l.type == subscriptionType.trial);
            foreach (var trial in trials)
            {
                // Each trial is handled on its own, so one failure is logged and the loop moves on
                // to the next.
                try
                {
                    var prolonged = licenseReader.ProlongTrial(trial.licenseData);
                    var update = new subscription { licenseData = prolonged };
                    await requestService.UpdateAsync(
                        trial.objectPath, update, true, ExecutionFlow.GetFirstThenORetry);
                }
                catch (Exception ex)
                {
                    logger.Info("Failed to prolonge trial. Lisence: " + trial.name, ex);
                }
            }
        }

        /// <inheritdoc cref="IInitializationTask.InitializeAsync" />
        public async Task InitializeAsync()
        {
            // Unlike GetSubscriptionsAsync, this search is untyped and not filtered by known
            // products, so cleanup sees every stored subscription.
            var allLicenses = await requestService.SearchAllAsync(GraphPath.Subscriptions);
            var licenses = allLicenses.Where(l => l.IsNotNullValue("licenseData"));
            // Invalid subscriptions are removed only when at least one valid one exists; if none
            // carries license data, nothing is deleted.
            if (licenses.Any())
            {
                foreach (var license in licenses)
                {
                    logger.Info($"Installed subscription: {license}");
                }

                // A subscription counts as invalid when license data is null or not set at all.
                var bad = allLicenses.Where(l => l.IsNullValue("licenseData") || !l.IsValueSet("licenseData"));
                foreach (var license in bad)
                {
                    logger.Info($"Invalid subscription: {license}");
                    try
                    {
                        // Each delete is tried separately, so one failed deletion does not stop
                        // the others.
                        await requestService.DeleteAsync(license.GetObjectPath(), ExecutionFlow.RetryOnly);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Failed to deallocate {license} : {ex.Message}");
                    }
                }
            }

            // State is computed after cleanup, so the alert reflects the subscriptions that
            // remain.
            var productState = await GetProductStateAsync();
            await licenseAlerting.NotifyAsync(productState);
        }

        /// <summary>
        /// Notifies embedded leads microservice.
        /// </summary>
        /// <param name="leadMode">Mode</param>
        /// <param name="leadSource">Source</param>
        /// <param name="licenseContacts">License contacts</param>
        private async Task<bool> UpdateLeadAsync(
            string leadMode,
            string? leadSource,
            LicenseContacts? licenseContacts)
        {
            // Telemetry is sent first and its failure is only logged, so it never prevents the
            // lead update below.
            try
            {
                // The path is built from fixed segments under the service settings root, and the
                // action is run with no payload.
                var path = GraphPath.Build(
                    GraphPath.ServiceSettings,
                    "5bb02527-2444-40ff-9fa4-9b95dceb02c8",
                    "cyverex.graph.telemetrySettings",
                    "cyverex.graph.reportTelemetry");
                await requestService.ExecuteActionAsync(path, null, ExecutionFlow.Direct);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to send telemetry data", ex);
            }

            try
            {
                // Null mode and source fall back to InstallKey and LICENSE-KEY.
                await leadService!.UpdateAsync(leadMode ?? "InstallKey", leadSource ?? "LICENSE-KEY", licenseContacts);
                // True means only that the lead update succeeded; callers use it to decide whether
                // to record a report time.
                return true;
            }
            catch (Exception ex)
            {
                logger!.Warn("Failed to send SFR update", ex);
            }

            return false;
        }

        /// <inheritdoc cref="ILicensingService.DecodeAsync(string)" />
        public async Task<subscription?> DecodeAsync(string licenseData)
        {
            // Counters are matched by exact name; a missing counter or a null count becomes zero,
            // so decoding never fails for lack of counters.
            var counters = await licenseMeta.GetLicenseCounterValuesAsync();
            long? cloudCount = counters.FirstOrDefault(item => item.name == "Hybrid or Cloud Users")?.count;
            long? pureCount = counters.FirstOrDefault(item => item.name == "Non-Hybrid Users")?.count;
            return licenseReader.Read(licenseData, cloudCount.GetValueOrDefault(), pureCount.GetValueOrDefault());
        }

        /// <summary>
        /// Imports the specified subscription.
        /// </summary>
        /// <param name="subscription">License subscription to import</param>
        /// <returns>
        /// Imported subscription
        /// </returns>
        private async Task<subscription> ImportAsync(subscription subscription)
        {
            // Any failure is logged and rethrown, so callers such as activation stop before
            // changing settings.
            try
            {
                var existingItems = await GetSubscriptionsAsync();
                // An update happens only when exactly one known subscription exists; with zero or
                // several, a new subscription is created instead.
                var existing = existingItems.Count == 1 ? existingItems.FirstOrDefault() : null;
                subscription result;
                if (existing != null)
                {
                    logger.Info(
                        $"Updating license {existing.name} with {subscription.name}. Id: {existing.id}");
                    // Only the license data and name are written, so the existing id and other
                    // fields stay as stored.
                    var update = new subscription
                    {
                        licenseData = subscription.licenseData,
                        name = subscription.name
                    };
                    result = await requestService.UpdateAsync<subscription>(
                        GraphPath.Build(GraphPath.Subscriptions, existing.GetId()!),
                        update,
                        true);
                }
                else
                {
                    logger.Info("Creating license " + subscription.name);
                    result = await requestService.CreateAsync<subscription>(GraphPath.Subscriptions, subscription);
                    // With several existing subscriptions, all of them are batch-deleted after the
                    // new one is created; a deletion failure is logged and the new subscription is
                    // still returned.
                    if (existingItems!.Any())
                    {
                        try
                        {
                            var deletedIds = existingItems.Select(l => l.id).ToArray();
                            await requestService.BatchDeleteAsync(GraphPath.Subscriptions, deletedIds);
                        }
                        catch (Exception ex)
                        {
                            logger!.Warn("Failed to delete previous licenses", ex);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to import license", ex);
                throw;
            }
        }

        /// <summary>
        /// Gets a collection of subscriptions.
        /// </summary>
        private async Task<List<subscription>> GetSubscriptionsAsync()
        {
            // Read failures return an empty list, which callers treat as having no subscriptions,
            // so ImportAsync would then create rather than update.
            try
            {
                var result = await requestService.SearchAllAsync<subscription>(GraphPath.Subscriptions);
                // Subscriptions whose product the subscription service does not recognise are
                // dropped here for every caller.
                return result.Where(l => subscriptionService.IsKnownProduct(l.productId)).ToList();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get subscriptions", ex);
                return new List<subscription>();
            }
        }

        /// <inheritdoc cref="ILicensingService.GetCounterAsync" />
        public Task<GraphObject> GetCounterAsync()
        {
            return licenseMeta.GetLicenseCounterAsync();
        }

        /// <inheritdoc cref="ILicensingService.GetProductStateAsync" />
        public async Task<ProductLicenseInfo> GetProductStateAsync()
        {
            var result = new ProductLicenseInfo();

            // With no subscription the product is notLicensed and uses the non-licensed product
            // id.
            var subscription = await GetMajorSubscriptionAsync();
            if (subscription == null)
            {
                result.State = productState.notLicensed;
                result.ProductId = subscriptionService.GetNonLicensedProductId();
            }
            else
            {
                result.State = productState.valid;
                // A subscription without a product id falls back to the default product id.
                result.ProductId = subscription.productId ?? subscriptionService.GetDefaultProductId();

                if (subscription.IsNotNullValue("status"))
                {
                    result.LicenseStatus = subscription.status;
                }
                else
                {
                    // A missing status is treated as expired, which then makes the state
                    // restricted.
                    result.LicenseStatus = subscriptionStatus.expired;
                }

                result.ExpirationDateTime = subscription.expirationDateTime;
                result.LicenseType = subscription.type;

                // Example: a subscription with status inactive keeps State valid until this check
                // sets it to restricted; active and warning stay valid.
                if (result.LicenseStatus != subscriptionStatus.active &&
                    result.LicenseStatus != subscriptionStatus.warning)
                {
                    result.State = productState.restricted;
                }

                result.LastReportTime = subscription.lastReportDateTime;
            }

            // Included products and tiers follow the chosen product id, so the unlicensed case
            // also gets the lists for the non-licensed product.
            result.IncludedProductIds = subscriptionService.GetIncludedProducts(result.ProductId)!;
            result.Tiers = subscriptionService.GetTiers(result.ProductId)!;
            var activation = await productSettings.GetAsync();
            // Trial availability is read from settings, not from the subscription.
            result.TrialAvailable = activation!.TrialAvaiable;
            return result;
        }

        /// <summary>
        /// Picks the subscription that drives product state; with fewer than two subscriptions the
        /// first one, or null, is returned without ranking.
        /// </summary>
        private async Task<subscription?> GetMajorSubscriptionAsync()
        {
            var licenses = await GetSubscriptionsAsync();
            if (licenses == null || licenses.Count() < 2)
            {
                return licenses?.FirstOrDefault();
            }

            // Status order is the priority: an active subscription of any supported product wins
            // over a warning one, and so on down to expired.
            var statuses = new[] {
                subscriptionStatus.active,
                subscriptionStatus.warning,
                subscriptionStatus.archived,
                subscriptionStatus.subscribing,
                subscriptionStatus.inactive,
                subscriptionStatus.expired
            };

            var productIds = subscriptionService.GetSupportedProducts();
            foreach (var state in statuses)
            {
                // Within one status, products are tried in the order the subscription service
                // lists them, so the first supported product with a match wins.
                foreach (var product in productIds)
                {
                    var subscription = licenses.FirstOrDefault(l => LicenceMatchesProductId(l, product, state));
                    if (subscription != null)
                    {
                        return subscription;
                    }
                }
            }

            // Reached when no subscription matches any listed status and supported product; the
            // first one in the list is returned then.
            return licenses?.FirstOrDefault();
        }

        /// <summary>
        /// Matches only when the subscription has a product id, that id satisfies Is against the
        /// given product id, and the status is equal.
        /// </summary>
        internal static bool LicenceMatchesProductId(
            subscription subscription,
            string productId,
            subscriptionStatus status)
        {
            if (subscription?.productId == null)
            {
                return false;
            }

            if (!subscription.productId.Is(productId))
            {
                return false;
            }

            return subscription.status == status;
        }
    }
}
