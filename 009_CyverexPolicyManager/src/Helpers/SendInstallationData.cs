/*
 * Builds LeadRequest objects for activation, email checks and updates, and posts them as JSON to a
 * lead endpoint through Send. Activate and Update first pass through WaitIfRequired, which keeps
 * successive calls at least a minute apart within the process. Send logs each request, posts it
 * synchronously, and turns an empty body or any exception inside it into a failure LeadResponse
 * instead of throwing.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NLog;

namespace Cyverex.PolicyManager.Helpers
{
    class SendInstallationData
    {
        private const string ProductID = "CyverexAdmin";

        private static string AzureUrl = "https://lead-service.example/SFRedirect";

        /// <summary>
        /// A non-blank SFRedirectUrl app setting replaces the default endpoint; if reading the
        /// setting throws, the default stays.
        /// </summary>
        static SendInstallationData()
        {
            try
            {
                string s = ConfigurationManager.AppSettings["SFRedirectUrl"];
                if (!string.IsNullOrWhiteSpace(s))
                    AzureUrl = s;
            }
            catch (Exception)
            {
            }
        }
        private static DateTime? LastRequestDateTime { get; set; }

        /// <summary>
        /// The first call only records the current time. A later call within a minute sleeps for
        /// the remaining whole seconds, capped at 60. For example, if 20.4 seconds have passed, it
        /// sleeps (int)39.6 = 39 s, that is 39000 ms, and then records the new time.
        /// </summary>
        static void WaitIfRequired()
        {
            if (!LastRequestDateTime.HasValue)
            {
                LastRequestDateTime = DateTime.Now;
                return;
            }

            TimeSpan passed = DateTime.Now - LastRequestDateTime.Value;

            if (passed.TotalMinutes < 1)
            {
                Thread.Sleep(Math.Min(60, (int)(60 - passed.TotalSeconds)) * 1000);
            }

            LastRequestDateTime = DateTime.Now;
        }

        /// <summary>
        /// Returns the text between the first opening tag and the first matching closing tag, found
        /// by inserting "/" after "&lt;". Example: for "x&lt;b&gt;hi&lt;/b&gt;" and "&lt;b&gt;",
        /// i=1 and q=6, so Substring(4, 2) gives "hi". If either tag is missing, it returns an
        /// empty string.
        /// </summary>
        public static string ExtractTag(string txt, string tag)
        {
            string s = string.Empty;
            int i = txt.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
            int q = txt.IndexOf(tag.Replace("<", "</"), StringComparison.OrdinalIgnoreCase);
            if (i != -1 && q != -1)
            {
                s = txt.Substring(i + tag.Length, q - i - tag.Length);
            }

            return s;
        }
        
        /// <summary>
        /// Sends a trial-install activation with Company falling back to Email. Any exception from
        /// Send is caught, so the caller never learns whether activation succeeded.
        /// </summary>
        public static void Activate(SystemEnvironment sysEnv, LicenseContacts licenseContacts, MetaDataHolder metaHolder)
        {
            WaitIfRequired();
            var request = new LeadRequest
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
                ProductId = ProductID
            };

            try
            {
                Send(request);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Not throttled by WaitIfRequired. Returns the service's message only when the reply
        /// reports failure with a non-blank message, and an empty string otherwise.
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
                LeadResponse response = Send(request);

                if (!response.Success)
                {
                    if (!string.IsNullOrWhiteSpace(response.Message))
                        return response.Message;
                }
            }
            catch (Exception)
            { }

            return string.Empty;
        }

        /// <summary>
        /// Unlike Activate, the caller chooses the install mode and lead source, and exceptions are
        /// not caught here. Send still turns failures inside its own try block into a failure
        /// response.
        /// </summary>
        public static void Update(SystemEnvironment sysEnv, string leadMode, string source, LicenseContacts licenseContacts, MetaDataHolder metaHolder)
        {
            WaitIfRequired();

            var request = new LeadRequest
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
                ProductId = ProductID
            };

            Send(request);
        }
        
        static LeadResponse Send(LeadRequest request)
        {
            try
            {
                // Properties left null are omitted from the JSON, so CheckEmail sends only
                // operation, email, productId and the default api.
                var jsonData = JsonConvert.SerializeObject(request, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                
                PolicyManagerWindowsService.GetLog().Info("Sending SFR request: " + request.Action + " " + request.Fqdn);
                
                using (var client = new HttpClient())
                {
                    // Blocks on .Result for both the post and the body read. A new HttpClient is
                    // created and disposed for each request.
                    HttpResponseMessage response = client.PostAsync(AzureUrl, new StringContent(jsonData, Encoding.UTF8, "application/json")).Result;
                    string result = response.Content.ReadAsStringAsync().Result;

                    if (!string.IsNullOrWhiteSpace(result))
                        return JsonConvert.DeserializeObject<LeadResponse>(result);
                }
            }
            catch (Exception)
            {
            }
            
            // Reached when the body is blank or when anything in the try block throws, including
            // an HTTP failure or a deserialization error.
            return new LeadResponse { Success = false, Message = "Failed to activate product installation. Reason: activation service cannot be contacted. Please, contact Daltator Support." };
        }
    }
}
