/*
 * Adds license-derived data to subscription reads and carries out subscription licensing actions.
 * For reads, PrepareRequest adds licenseData to the selection when any computed property is
 * selected. PostGetAsync then decodes that field and copies the selected computed properties into
 * the response item. PreExecuteAsync dispatches subscription actions by name to the licensing
 * service, and many of those actions end with CheckLicenseStateAsync. That method refreshes alerts
 * and moves an expired paid license to freeware. PostExecuteAsync rewrites the
 * effectiveActionAnnotations result to match the product state, and writes to counters or
 * subscriptions re-run the state check.
 */
using Cyverex.ServiceManager.Common.Contracts;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using log4net;
using Cyverex.ServiceManager.Licensing.Models;
using System;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Resources;
using Microsoft.OData.Edm;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Licensing.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Licensing;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.Licensing
{
    internal sealed class LicensingPolicy : Policy.Contracts.Policy
    {
        private readonly IEdmEntityType subscriptionEntityType;
        private readonly IEdmEntityType baseCounterType;
        private readonly IEdmEntityType licenseCounterType;
        private readonly ILicensingService licensingService;
        private readonly ILicenseAlerting licenseAlerting;
        private readonly ILicenseUrls licenseUrls;

        /// <summary>
        /// Names of subscription properties that are not read from storage but filled in by
        /// decoding the stored licenseData.
        /// </summary>
        private readonly HashSet<string> computedProps;
        public LicensingPolicy(ILog logger, ILicensingService licensingService, ILicenseAlerting licenseAlerting, ILicenseUrls licenseUrls, ISchema schema) : base(logger, PolicyType.Policy, BuiltinPolicyId.Licensing, true)
        {
            this.licensingService = licensingService;
            this.licenseAlerting = licenseAlerting;
            this.licenseUrls = licenseUrls;
            this.subscriptionEntityType = schema.GetEntityType("cyverex.graph.subscription");
            this.baseCounterType = schema.GetEntityType("cyverex.graph.statisticsCounter");
            this.licenseCounterType = schema.GetEntityType("cyverex.graph.licenseCounter");
            this.computedProps = new HashSet<string>(new string[] { "licenseLimits", "type", "status", "statusDetails", "message", "key", "expirationDateTime", "issuedDateTime", "licenseParameters", "productId" });
        }
        public override Task PreGetAsync(GetObjectRequest request)
        {
            this.PrepareRequest(request);
            return Task.CompletedTask;
        }
        public override Task PreSearchAsync(SearchRequest request)
        {
            this.PrepareRequest(request);
            return Task.CompletedTask;
        }
        public override Task PreExecuteAsync(ActionRequest request)
        {
            // Actions on any other entity type pass through this policy untouched.
            if (request.EntityType != this.subscriptionEntityType)
            {
                return Task.CompletedTask;
            }
            return ExecuteActionAsync(request);
        }
        public override async Task PostExecuteAsync(ActionRequest request)
        {
            // Only the effectiveActionAnnotations result for the subscription type is rewritten
            // after execution.
            if (request.IsMatch("effectiveActionAnnotations", this.subscriptionEntityType))
            {
                await OverrideAnnotationsAsync(request);
            }
        }
        
        public override async Task PostGetAsync(GetObjectRequest request)
        {
            if (request.Path.EntityType != this.subscriptionEntityType)
            {
                return;
            }
            // A response without a string licenseData, for example when it was neither selected
            // nor stored, is returned unchanged.
            var licenseData = request.GetResponse().Item.Get("licenseData") as string;
            if (licenseData == null)
            {
                return;
            }
            var responseItem = request.GetResponse().Item;
            var subscription = await this.licensingService.DecodeAsync(licenseData);
            foreach (var prop in this.computedProps)
            {
                // Each computed property is copied only if the caller selected it or it belongs to
                // the default selection, so decoding happens once but output follows the query.
                if (request.Attributes.IsSelectedOrDefault(prop))
                {
                    responseItem.Set(prop, subscription.Get(prop));
                }
            }
        }
        public override async Task PostModifyAsync(ModifyRequest request)
        {
            // Modify and create re-check the state only for counter types; delete below also
            // covers the subscription itself.
            if (request.EntityType == this.licenseCounterType || request.EntityType == this.baseCounterType)
            {
                await CheckLicenseStateAsync();
            }
        }
        public override async Task PostCreateAsync(CreateRequest request)
        {
            if (request.EntityType == this.licenseCounterType || request.EntityType == this.baseCounterType)
            {
                await CheckLicenseStateAsync();
            }
        }
        public override async Task PostDeleteAsync(DeleteRequest request)
        {
            if (request.EntityType == this.licenseCounterType || request.EntityType == this.baseCounterType || request.EntityType == this.subscriptionEntityType)
            {
                await CheckLicenseStateAsync();
            }
        }
        private async Task ExecuteActionAsync(ActionRequest request)
        {
            // Dispatch by action name; an unrecognised name falls through every branch and
            // completes without doing anything.
            if (request.Action == "import")
            {
                // A missing parameter leaves data null, which becomes a null string and triggers
                // the bad-format exception below.
                request.Parameters.TryGetValue("licenseData", out object data);
                var licenseData = data as string;
                if (string.IsNullOrEmpty(licenseData))
                {
                    throw new LicenseBadFormatException();
                }
                // State is re-checked only after a successful import, so alerts and the freeware
                // switch reflect the new license.
                await this.licensingService.ImportAsync(licenseData);
                await CheckLicenseStateAsync();
            }
            else if (request.Action == "activate")
            {
                request.Parameters.TryGetValue("code", out object value);
                var code = value as string;
                if (string.IsNullOrEmpty(code))
                {
                    throw new BadRequestException();
                }
                await this.licensingService.ActivateAsync(code);
                await CheckLicenseStateAsync();
            }
            else if (request.Action == "checkEmail")
            {
                request.Parameters.TryGetValue("email", out object value);
                var email = value as string;
                if (string.IsNullOrEmpty(email))
                {
                    throw new BadRequestException();
                }
                // checkEmail only calls the service; unlike the other license-changing actions it
                // does not re-check the license state.
                await this.licensingService.CheckEmailAsync(email);
            }
            else if (request.Action == "startTrial")
            {
                request.Parameters.TryGetValue("email", out object email);
                request.Parameters.TryGetValue("company", out object company);
                var emailAddress = email as string;
                if (string.IsNullOrEmpty(emailAddress) || !emailAddress.Contains("@") || !emailAddress.Contains("."))
                {
                    throw new BadRequestException();
                }
                // Company is optional; a missing or non-string value is passed on as null.
                var companyName = company as string;
                await this.licensingService.StartTrialAsync(emailAddress, companyName);
                await CheckLicenseStateAsync();
            }
            else if (request.Action == "promoteTrial")
            {
                await this.licensingService.PromoteTrialAsync();
                await CheckLicenseStateAsync();
            }
            else if (request.Action == "startFreeware")
            {
                request.Parameters.TryGetValue("email", out object email);
                request.Parameters.TryGetValue("company", out object company);
                var emailAddress = email as string;
                if (string.IsNullOrEmpty(emailAddress) || !emailAddress.Contains("@") || !emailAddress.Contains("."))
                {
                    throw new BadRequestException();
                }
                var companyName = company as string;
                await this.licensingService.StartFreewareAsync(emailAddress, companyName);
                await CheckLicenseStateAsync();
            }
            else if(request.Action == "getCounters")
            {
                // Counters are returned as the action result instead of changing any state.
                request.SetResult(await this.licensingService.GetCounterAsync());
            }
            else if (request.Action == "updateLead")
            {
                await this.licensingService.UpdateLeadAsync();
            }
            else if (request.Action == "getRenewLink")
            {
                // The renew and activation actions only return configured URLs.
                request.SetResult(this.licenseUrls.SalesLink);
            }
            else if (request.Action == "getActivationLink")
            {
                request.SetResult(this.licenseUrls.Activation);
            }
        }
        private async Task OverrideAnnotationsAsync(ActionRequest request)
        {
            // If the result is not a sequence of effectiveAnnotation, nothing is rewritten.
            if (request.GetResponse().Result is not IEnumerable<effectiveAnnotation> annotations)
            {
                return;
            }
            var licenseInfo = await this.licensingService.GetProductStateAsync();
            
            // For any state other than valid, the activation link gets a toolbar slot and the
            // trial and renew actions are reworded below.
            if (licenseInfo.State != productState.valid)
            {
                // The local helper removes the toolbar-position entry from the named operation's
                // annotation; missing operations are skipped via ?..
                SetActionToolbarPosition("cyverex.graph.getActivationLink");
                var trialAnnotation = annotations.GetOperationAnnotation("cyverex.graph.promoteTrial");
                var renewActionDisplayName = Messages.Licensing_RenewSubscription;
                if (licenseInfo.LicenseType == subscriptionType.free)
                {
                    // When no trial is available, the promoteTrial dialog becomes a contact-sales
                    // prompt: OK redirects to the sales link and the cancel title is emptied.
                    if (!(await this.licensingService.GetProductStateAsync()).TrialAvailable)
                    {
                        trialAnnotation.Set(ShortTerms.ConfirmationText, Messages.Licensing_StartTrialExpiredConfirmation.SafeFormat(licenseUrls.SalesLink?.url));
                        trialAnnotation.Set(ShortTerms.ActionTitle, Messages.Licensing_StartTrialExpiredTitle);
                        trialAnnotation.Set(ShortTerms.OkButtonTitle, Messages.Licensing_ContactSalesButton);
                        trialAnnotation.Set(ShortTerms.CancelButtonTitle, string.Empty);
                        trialAnnotation.Set(ShortTerms.OkButtonRedirect, licenseUrls.SalesLink?.url);
                    }
                    else
                    {
                        trialAnnotation.Set(ShortTerms.ConfirmationText, Messages.Licensing_StartTrialConfirmation);
                    }
                }
                else
                {
                    // Paid licenses show the purchase wording on the renew action; every non-free
                    // type also has promoteTrial's toolbar entry removed.
                    if (licenseInfo.LicenseType == subscriptionType.paid)
                    {
                        renewActionDisplayName = Messages.Licensing_PurchaseSubscription;
                    }
                    SetActionToolbarPosition("cyverex.graph.promoteTrial");
                }
                // The display name is a renew label by default, replaced by the purchase label for
                // a paid license; the update is skipped if the operation is absent.
                annotations.GetOperationAnnotation("cyverex.graph.getRenewLink")?.Set(ShortTerms.DisplayName, renewActionDisplayName);
            }
            else
            {
                // With a valid license, both import and promoteTrial have their toolbar entries
                // removed.
                SetActionToolbarPosition("cyverex.graph.import");
                SetActionToolbarPosition("cyverex.graph.promoteTrial");
            }
            // A null counter result also removes the toolbar entry for getCounters.
            if(await this.licensingService.GetCounterAsync() == null)
            {
                SetActionToolbarPosition("cyverex.graph.getCounters");
            }

            void SetActionToolbarPosition(string name)
            {
                annotations.GetOperationAnnotation(name)?.Remove(ShortTerms.ActionToolbarPosition);
            }
        }
        private async Task CheckLicenseStateAsync()
        {
            // Alerts are sent on every check, whatever the license type or expiry.
            var licenseInfo = await UpdateAlertsAsync();
            if (licenseInfo.IsExpired)
            {
                // Only an expired paid license is switched to freeware; expired free or other
                // types are left alone.
                if (licenseInfo.LicenseType == subscriptionType.paid)
                {
                    this.logger.Error("Switching to freeware mode");
                    await this.licensingService.SwitchToFreewareAsync();
                    // Alerts are sent a second time so that they describe the freeware state
                    // instead of the expired paid one.
                    await UpdateAlertsAsync();
                }
            }
        }
        /// <summary>
        /// Returns the same state object it passed to the alerting service, so callers act on
        /// exactly what was notified.
        /// </summary>
        private async Task<ProductLicenseInfo> UpdateAlertsAsync()
        {
            var state = await this.licensingService.GetProductStateAsync();
            await this.licenseAlerting.NotifyAsync(state);
            return state;
        }
        private void PrepareRequest(ReadRequest request)
        {
            // Add license data if license information is requested.
            if (request.EntityType == this.subscriptionEntityType && request.Attributes.Selected.Any() && request.Attributes.Selected.Intersect(this.computedProps).Any())
            {
                // An empty explicit selection is skipped here, so PostGetAsync only fills
                // properties when licenseData comes back in the response anyway.
                request.Attributes.AddSelected("licenseData");
            }
        }
    }
}
