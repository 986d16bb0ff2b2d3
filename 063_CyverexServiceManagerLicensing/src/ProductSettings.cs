/*
 * Keeps product activation state and license contacts in one service setting, found by a fixed
 * name, and uses a machine-level RSA key container as a marker that a key was persisted.
 * UpdateAsync loads that setting, merges in the supplied values, and then either updates it or
 * creates it. GetAsync combines the setting with the key-container check into a LicenseActivation,
 * making trial availability the inverse of key presence. GetStateAsync wraps GetAsync and reports
 * valid if anything fails. SaveKey creates the container and grants Administrators full control
 * over its file.
 */
using Cyverex.ServiceManager.Licensing.Models;
using Cyverex.ServiceManager.Licensing.Contracts.Services;
using Cyverex.ServiceManager.Provider.Contracts;
using log4net;
using Microsoft.Extensions.Primitives;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System.Threading.Tasks;
using ModelsSettings = Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Licensing
{
    public class ProductSettings : IProductSettings
    {
        private readonly ILog logger;
        private readonly IRequestService requestService;

        public ProductSettings(ILog logger, IRequestService requestService)
        {
            this.logger = logger;
            this.requestService = requestService;
        }
        /// <summary>
        /// Null arguments mean "leave unchanged": UpdateSettings copies only non-null values into
        /// the new value object.
        /// </summary>
        public async Task UpdateAsync(LicenseContacts? contacts, activationState? state)
        {
            this.logger.Info("Updating product state");
            var svcSettings = await GetProductSettingAsync();
            // GetProductSettingAsync returns null when no setting with the fixed name exists,
            // which selects the create path below.
            if (svcSettings != null)
            {
                UpdateSettings(svcSettings, contacts, state);
                await this.requestService.UpdateAsync(GraphPath.Build(GraphPath.RootSettings, svcSettings.GetId()), svcSettings);
            }
            else
            {
                // A new record gets the same fixed name that GetProductSettingAsync filters on, so
                // later calls find it and update it instead.
                svcSettings = new ModelsSettings.serviceSetting
                {
                    name = "FA750FA8-0A39-478E-99A7-86DB26E3E485",
                    value = new stateSettingValue()
                };
                UpdateSettings(svcSettings, contacts, state);
                await this.requestService.CreateAsync(GraphPath.RootSettings, svcSettings);
            }
        }
        public async Task<LicenseActivation> GetAsync()
        {
            var isKeyPersisted = IsKeySaved();
            var serviceSettings = await GetProductSettingAsync();
            // A missing record or value falls back to an empty value in the valid state, so a
            // fresh install reads as valid with no contacts.
            var stateSettings = serviceSettings?.value?.ToDerivedType<stateSettingValue>() ?? new stateSettingValue { state = activationState.valid };
            var result = new LicenseActivation
            {
                Contacts = new LicenseContacts
                {
                    Company = stateSettings.company,
                    Email = stateSettings.activationEmail
                },
                KeyPersisted = isKeyPersisted,
                State = stateSettings.state,
                TrialAvaiable = !isKeyPersisted
            };
            this.logger.Info($"Product state: {result.State} Stored: {isKeyPersisted}");
            return result;
        }
        public async Task<activationState> GetStateAsync()
        {
            try
            {
                // Any exception, from the settings search or elsewhere in GetAsync, is logged as a
                // warning and reported as valid instead of being thrown.
                return (await GetAsync()).State;
            }
            catch (Exception ex)
            {
                this.logger.Warn("Failed to get product state", ex);
                return activationState.valid;
            }
        }
        private Task<ModelsSettings.serviceSetting> GetProductSettingAsync()
        {
            // Must match the name used when the record is created in UpdateAsync; the first match
            // is used.
            var options = new FilterOption("name eq 'FA750FA8-0A39-478E-99A7-86DB26E3E485'");
            return requestService.SearchFirstAsync<ModelsSettings.serviceSetting>(GraphPath.RootSettings, null, new[] { options });
        }
        public void SaveKey()
        {
            try
            {
                // Without UseExistingKey, the provider creates the named machine-store container
                // if it does not exist yet.
                var cspParams = new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore, KeyContainerName = "FA750FA8-0A39-478E-99A7-86DB26E3E485" };
                using (var rsaKey = new RSACryptoServiceProvider(cspParams))
                {
                    // Exporting with private parameters forces the provider to load or generate
                    // the key pair; the returned XML is discarded.
                    rsaKey.ToXmlString(true);
                }
                var keyPairInfo = new CspKeyContainerInfo(cspParams);
                // Builds the path of the container's file under the machine key folder from the
                // container's unique name, so its ACL can be changed.
                var file = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Crypto\RSA\MachineKeys\" + keyPairInfo.UniqueKeyContainerName));
                var accessControl = file.GetAccessControl();
                // Adds an allow rule granting Administrators full control over the key file;
                // existing rules stay in place.
                var accessRule = new FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl, AccessControlType.Allow);
                accessControl.AddAccessRule(accessRule);
                file.SetAccessControl(accessControl);
                this.logger.Debug("Key saved.");
            }
            catch(Exception ex)
            {
                // Any failure is logged at debug level and swallowed, so callers get no sign that
                // the key was not saved.
                this.logger.Debug("Unable to save key: " + ex.Message);
            }
        }
        private bool IsKeySaved()
        {
            try
            {
                var cspParams = new CspParameters();
                // UseExistingKey makes the constructor throw when the container is absent, which
                // the catch turns into false.
                cspParams.Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey;
                cspParams.KeyContainerName = "FA750FA8-0A39-478E-99A7-86DB26E3E485";
                using (var rsaKey = new RSACryptoServiceProvider(cspParams))
                {
                    // The export also throws if the key cannot be read, so true means the
                    // container exists and its key was readable.
                    rsaKey.ToXmlString(true);
                }
                return true;
            }
            catch(Exception ex)
            {
                this.logger.Debug("Unable to read key: " + ex.Message);
                return false;
            }          
        }
        private static void UpdateSettings(ModelsSettings.serviceSetting svcSettings, LicenseContacts? contacts, activationState? state)
        {
            // Builds a fresh value holding only the supplied fields: with contacts null and a
            // state given, only state is set before it is assigned or merged.
            var settings = new stateSettingValue();
            if (contacts != null)
            {
                settings.company = contacts.Company;
                settings.activationEmail = contacts.Email;
            }
            if (state != null)
            {
                settings.state = state.Value;
            }
            if(svcSettings.value == null)
            {
                // A setting without a value takes the new object as it is; otherwise Merge
                // combines it into the existing value.
                svcSettings.value = settings;
            }
            else
            {
                svcSettings.value.Merge(settings);
            }
        }
    }
}
