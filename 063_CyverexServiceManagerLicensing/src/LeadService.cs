/*
 * Reports license activations, email checks and lead updates to a remote subscription endpoint by
 * posting a JSON LeadRequest and reading back a LeadResponse. The trial and freeware entry points
 * share one activation routine that differs only in the lead source it sends. License metadata,
 * host name and token come from ILicenseMetaService, and all posts go through SendAsync. Each
 * public method handles failure differently: activation wraps non-license errors, the email check
 * swallows them, and update lets them through.
 */
using System;
using System.Threading.Tasks;

using Flurl.Http;
using log4net;

using Microsoft.Extensions.Options;

using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Licensing.Contracts.Exceptions;
using Cyverex.ServiceManager.Licensing.Contracts.Models;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Licensing.Models;

namespace Cyverex.ServiceManager.Licensing
{
    public class LeadService : ILeadService
    {
        private readonly ILog logger;
        private readonly ILicenseMetaService licenseMetaService;
        /// <summary>
        /// Target of every post, read once from SubscriptionSettings.Endpoint; it stays null when
        /// the options value is null.
        /// </summary>
        private readonly string redirectUrl;

        public LeadService(
            ILog logger,
            IOptions<SubscriptionSettings> settings,
            ILicenseMetaService licenseMetaService)
        {
            this.logger = logger;
            this.licenseMetaService = licenseMetaService;
            redirectUrl = settings.Value?.Endpoint;
        }

        public Task ActivateTrialAsync(LicenseContacts licenseContacts)
            => ActivateAsync(licenseContacts, activationState.trialStarted);

        public Task ActivateFreewareAsync(LicenseContacts licenseContacts)
            => ActivateAsync(licenseContacts, activationState.freewareValid);

        /// <summary>
        /// The state only picks the lead source: freewareValid sends "FREE-GUARD", and any other
        /// state sends "TRIAL-GUARD".
        /// </summary>
        private async Task ActivateAsync(LicenseContacts licenseContacts,
            activationState state)
        {
            LicenseMeta metadata = await licenseMetaService.GetMetadataAsync().ConfigureAwait(false);
            // Metadata, host and token are awaited one after another. licenseContacts is
            // dereferenced directly, so it must be non-null here, unlike in UpdateAsync. Company
            // falls back to Email when no company is given.
            var request = new LeadRequest
            {
                Action = LeadAction.Activate.ToString(),
                Fqdn = await licenseMetaService.GetHostAsync().ConfigureAwait(false),
                Install = "Install",
                LeadSource = state == activationState.freewareValid ? "FREE-GUARD" : "TRIAL-GUARD",
                Company = licenseContacts.Company ?? licenseContacts.Email,
                Email = licenseContacts.Email,
                Token = await licenseMetaService.GetTokenAsync().ConfigureAwait(false),
                Metadata = metadata.Short,
                FullMetadata = metadata.Full,
                LicenseKey = metadata.Key
            };

            try
            {
                _ = await SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // LicenseException passes through unchanged, and every other failure becomes
                // LicenseActivateLeadFailedException, so callers see one of these two kinds.
                if (ex is LicenseException)
                {
                    throw;
                }

                throw new LicenseActivateLeadFailedException();
            }
        }

        /// <summary>
        /// Only LicenseException reaches the caller. Network errors and other failures are
        /// swallowed, so the call completes normally when the endpoint is unreachable.
        /// </summary>
        public async Task CheckEmailAsync(string email)
        {
            var request = new LeadRequest
            {
                Action = LeadAction.CheckEmail.ToString(),
                Email = email
            };

            try
            {
                _ = await SendAsync(request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (ex is LicenseException)
                {
                    throw;
                }

                //ignore other errors
            }
        }

        /// <summary>
        /// Null contacts are allowed here and leave Company and Email null. There is no catch, so
        /// any exception from SendAsync reaches the caller as is.
        /// </summary>
        public async Task UpdateAsync(string leadMode, string source, LicenseContacts licenseContacts)
        {
            LicenseMeta metadata = await licenseMetaService.GetMetadataAsync().ConfigureAwait(false);
            var request = new LeadRequest
            {
                Action = LeadAction.Update.ToString(),
                Install = leadMode,
                LeadSource = source,
                Token = await licenseMetaService.GetTokenAsync().ConfigureAwait(false),
                Metadata = metadata.Short,
                FullMetadata = metadata.Full,
                LicenseKey = metadata.Key,
                Company = licenseContacts?.Company ?? licenseContacts?.Email,
                Email = licenseContacts?.Email
            };

            _ = await SendAsync(request).ConfigureAwait(false);
        }

        private async Task<LeadResponse> SendAsync(LeadRequest request)
        {
            try
            {
                // Fqdn is set only by activation requests, so this line logs it blank for email
                // checks and updates.
                logger.Info($"Sending SFR request: {request.Action} {request.Fqdn}");

                return await redirectUrl
                    .PostJsonAsync(request)
                    .ReceiveJson<LeadResponse>()
                    .ConfigureAwait(false);
            }
            catch (FlurlHttpException ex)
            {
                logger.Error("FlurlHttpException: " + ex.Message + " ");

                // Parses the error response body as a LeadResponse so that a server-side rejection
                // can be turned into a readable exception.
                LeadResponse response = await ex.GetErrorDetailsAsync<LeadResponse>().ConfigureAwait(false);
                if (response != null)
                {
                    logger.Warn("SFR response: " + response.Message);
                    // A body with Success false, Tag "InvalidEmail" and a non-blank Message is the
                    // only case mapped to LicenseLeadException, carrying the server's message.
                    if (response.Success == false && response.Tag == "InvalidEmail"
                                                  && !string.IsNullOrWhiteSpace(response.Message))
                    {
                        throw new LicenseLeadException(response.Message);
                    }
                }

                // Any other HTTP failure rethrows the original FlurlHttpException with its stack
                // intact.
                throw;
            }
        }
    }
}
