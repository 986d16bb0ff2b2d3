/*
 * Builds lead requests that describe this installation and its licence contacts, posts them as
 * JSON to a redirect endpoint, and reads back a small status reply. The static constructor fixes
 * the endpoint once: the SFRedirectUrl app setting when it is present and non-blank, otherwise a
 * built-in default. Activate, Update and CheckEmail each fill a LeadRequest and hand it to Send,
 * the only code here that talks over HTTP. Send catches every exception and returns a failure
 * LeadResponse when the call or the reply fails. Of the three callers, only CheckEmail passes
 * anything back to its own caller.
 */
using Cyverex.PolicyManager.Common.Entities;
using Cyverex.PolicyManager.Common.Misc;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;

namespace Cyverex.PolicyManagerUI.Register
{
    /// <summary>
    /// Reply body from the endpoint. CheckEmail reads Success and Message, and Send also builds one
    /// itself as its failure result.
    /// </summary>
    public class LeadResponse
    {
        [JsonProperty("statusCode")]
        public string Api { get; set; }

        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
    /// <summary>
    /// Values for LeadRequest.LeadSource. Activate always sends Trial, while Update takes the
    /// source from its caller.
    /// </summary>
    public class LeadSource
    {
        public const string Trial = "TRIAL-ADMIN";
        public const string LicenseKey = "LICENSE-KEY";
    }
    /// <summary>
    /// Values for LeadRequest.Install. Activate always sends Install, while Update takes the mode
    /// from its caller.
    /// </summary>
    public class LeadMode
    {
        public const string Install = "Install";
        public const string InstallKey = "InstallKey";
    }
    public class LicenseContacts
    {
        public string Email { get; set; }
        public string Company { get; set; }
    }
    /// <summary>
    /// Carries the short and full metadata and the licence key, which Activate and Update copy into
    /// meta, metaFull and licenseKey.
    /// </summary>
    public class MetaDataHolder
    {
        public string Short { get; set; }
        public string Full { get; set; }

        public string Key { get; set; }
    }
    /// <summary>
    /// JSON body sent by Send. Null properties are left out of the JSON, so a CheckEmail request
    /// carries only operation, email, productId and the defaulted api.
    /// </summary>
    public class LeadRequest
    {
        [JsonProperty("operation")]
        public string Action { get; set; }

        [JsonProperty("fqdn")]
        public string Fqdn { get; set; }

        [JsonProperty("install")]
        public string Install { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("company")]
        public string Company { get; set; }

        [JsonProperty("meta")]
        public string Metadata { get; set; }

        [JsonProperty("metaFull")]
        public string FullMetadata { get; set; }

        [JsonProperty("licenseKey")]
        public string LicenseKey { get; set; }

        [JsonProperty("lead_source")]
        public string LeadSource { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("api")]
        public string Api { get; set; } = "v1";

        [JsonProperty("productId")]
        public string ProductId { get; set; } = "CyverexAdmin";
    }

    public class LicenseLeadException : Exception
    {

    }

    class SendInstallationData
    {
        private const string ProductID = "CyverexAdmin";
        private static string AzureUrl;
        /// <summary>
        /// Runs once before first use and fixes the endpoint for the process. Any error while
        /// reading configuration is ignored, and the default address stays.
        /// </summary>
        static SendInstallationData()
        {
            AzureUrl = "https://lead-redirect.example/SFRedirect";
            try
            {
                var url = ConfigurationManager.AppSettings["SFRedirectUrl"];
                if (!String.IsNullOrWhiteSpace(url))
                {
                    AzureUrl = url;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reports a trial activation. Company falls back to Email only when Company is null, not
        /// when it is empty. Send errors are swallowed, but the request is built outside the try,
        /// so a null argument still throws to the caller.
        /// </summary>
        public static void Activate(SystemEnvironment sysEnv, 
            LicenseContacts licenseContacts,
            MetaDataHolder metaHolder
            )
        {
            var data = new LeadRequest
            {
                Action = LeadAction.Activate.ToString(),
                Fqdn = sysEnv.HostName,
                Install = LeadMode.Install,
                LeadSource = LeadSource.Trial,
                Company = licenseContacts.Company ?? licenseContacts.Email,
                Email = licenseContacts.Email,
                Token = sysEnv.GetToken(),
                Metadata = metaHolder.Short,
                FullMetadata = metaHolder.Full,
                LicenseKey = metaHolder.Key,
                ProductId = ProductID,
            };

            try
            {
                Send(data);
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Returns the reply's Message only when Success is false and Message is non-blank. This
        /// includes Send's fallback text when the call fails, while a successful reply gives an
        /// empty string.
        /// </summary>
        public static string CheckEmail(string email)
        {
            var request = new LeadRequest
            {
                Action = LeadAction.CheckEmail.ToString(),
                Email = email,
                ProductId = ProductID,
            };

            try
            {
                var response = Send(request);
                if (!response.Success)
                {
                    if (!String.IsNullOrWhiteSpace(response.Message))
                    {
                        return response.Message;
                    }
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Works like Activate, but the caller chooses the mode and source. There is no local try
        /// here; Send catches its own errors, and the response is discarded.
        /// </summary>
        public static void Update(SystemEnvironment sysEnv, string leadMode, string source,
            LicenseContacts licenseContacts,
            MetaDataHolder metaHolder)
        {
            var data = new LeadRequest
            {
                Action = LeadAction.Update.ToString(),
                Fqdn = sysEnv.HostName,
                Install = leadMode,
                LeadSource = source,
                Token = sysEnv.GetToken(),
                Metadata = metaHolder.Short,
                FullMetadata = metaHolder.Full,
                LicenseKey = metaHolder.Key,
                Company = licenseContacts.Company ?? licenseContacts.Email,
                Email = licenseContacts.Email,
                ProductId = ProductID,
            };

            Send(data);
        }
        /// <summary>
        /// Blocks on the async calls through .Result and does not check the HTTP status code, so
        /// whatever body comes back is parsed. Any exception or a blank body leads to the failure
        /// response at the end.
        /// </summary>
        private static LeadResponse Send(LeadRequest request)
        {
            try
            {
                // Null properties are dropped from the JSON; indentation only changes the layout.
                var requestJson = JsonConvert.SerializeObject(request, 
                    Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });

                PM.GetLog().Info("Sending SFR request: " + request.Action + " " + request.Fqdn);

                using (var httpClient = new HttpClient())
                {
                    // A new HttpClient is created for each call and disposed by the using block.
                    var response = httpClient.PostAsync(AzureUrl,
                        new StringContent(requestJson, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;

                    if (!String.IsNullOrWhiteSpace(response))
                    {
                        return JsonConvert.DeserializeObject<LeadResponse>(response);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Fallback result for any failure: Success is false and the message is fixed.
            // CheckEmail passes this message on to its caller.
            return new LeadResponse
            {
                Success = false,
                Message = "Failed to activate product installation. Reason: activation service cannot be contacted. Please, contact Daltator Support."
            };
        }
    }



}
