/*
 * Wraps remote service contracts as typed clients: each class derives from WCF's ClientBase for
 * one contract and implements that same interface by passing every call and its arguments straight
 * to the base Channel, returning the reply unchanged. Each class offers the standard ClientBase
 * constructors plus one that builds its binding and address from BindingFactory using an endpoint
 * type, server, port and security flag. No client keeps state besides the AdminPrincipal property
 * required by IAdminPrincipalClient. Callers create a client, optionally set that property, make
 * calls, then close or abort it through ClientBase.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cyverex.PolicyManager.Common.Security;
using Cyverex.PolicyManager.Common.Utils;

namespace Cyverex.PolicyManager.Common.Proxies
{
    /// <summary>
    /// Client for the file operations contract; every list method returns whatever List the service
    /// sends, and no filtering or paging happens on this side.
    /// </summary>
    public class FileApiClient : ClientBase<IFileApi>, IFileApi, IAdminPrincipalClient
    {
        /// <summary>
        /// Uses the endpoint for IFileApi from the application configuration; ClientBase throws if
        /// the configuration has none or more than one such endpoint.
        /// </summary>
        public FileApiClient() { }

        public FileApiClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public FileApiClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public FileApiClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public FileApiClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Passes the same isSecure value to both BindingFactory calls so the binding and the
        /// address are built for the same mode; for example FileApiClient(type, "host", 8080)
        /// builds both with isSecure false.
        /// </summary>
        public FileApiClient(EndpointType type, string server, int port, bool isSecure = false) : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure)) { }


        /// <summary>
        /// Plain auto-property required by IAdminPrincipalClient; setting it does not alter the
        /// channel or send anything to the service.
        /// </summary>
        public AdminPrincipal AdminPrincipal { get; set; }

        public void DeleteFile(string path)
        {
            // Like every forwarding method here, the first use of Channel opens it if needed, a
            // service fault or transport error surfaces as an exception from this call, and after
            // a transport failure the client is faulted and a new instance is needed.
            Channel.DeleteFile(path);
        }

        public List<FileApiFileItemInfo> ListData(string searchPattern)
        {
            return Channel.ListData(searchPattern);
        }

        public List<FileApiFileItemInfo> ListTemplates(string searchPattern)
        {
            return Channel.ListTemplates(searchPattern);
        }

        public List<FileApiDirectoryItemInfo> ListDirectories(string path, string searchPattern, int? top)
        {
            // top is nullable and is passed on as given, so null reaches the service as null
            // rather than as zero.
            return Channel.ListDirectories(path, searchPattern, top);
        }

        public List<FileApiFileItemInfo> ListFiles(string path, string searchPattern, int? top)
        {
            return Channel.ListFiles(path, searchPattern, top);
        }

        public List<FileApiFileItemInfo> ListReports(string searchPattern)
        {
            return Channel.ListReports(searchPattern);
        }

        public FileApiFileContentInfoResponse ReadFile(string path, long? chunkSize, long? offset)
        {
            // Both chunkSize and offset are forwarded unchanged, null included; how a chunk is
            // chosen, and what happens past the end of the file, is left to the service.
            return Channel.ReadFile(path, chunkSize, offset);
        }

        public void WriteFile(FileApiFileContentInfo contentInfo)
        {
            Channel.WriteFile(contentInfo);
        }

        public List<ExtSetVal> GetRoots()
        {
            return Channel.GetRoots();
        }
    }

    /// <summary>
    /// Same construction pattern as FileApiClient; GetRequest sends the Guid as given, with no
    /// check for Guid.Empty on this side.
    /// </summary>
    public class OperationsProviderClient : ClientBase<IRequestsProvider>, IRequestsProvider, IAdminPrincipalClient
    {
        public OperationsProviderClient() { }

        public OperationsProviderClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public OperationsProviderClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public OperationsProviderClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public OperationsProviderClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public OperationsProviderClient(EndpointType type, string server, int port, bool isSecure = false) : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure)) { }


        public AdminPrincipal AdminPrincipal { get; set; }

        public List<RequestData> GetMyRequests()
        {
            return Channel.GetMyRequests();
        }

        public RequestData GetRequest (Guid id)
        {
            return Channel.GetRequest(id);
        }
    }


    /// <summary>
    /// Client with one read-only call returning PublicApiSettings; it keeps no cached copy, so
    /// every call goes to the service.
    /// </summary>
    public class AuthenticationSettingsProviderClient : ClientBase<IAuthenticationSettingsProvider>, IAuthenticationSettingsProvider, IAdminPrincipalClient
    {
        public AuthenticationSettingsProviderClient() { }

        public AuthenticationSettingsProviderClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public AuthenticationSettingsProviderClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public AuthenticationSettingsProviderClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public AuthenticationSettingsProviderClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public AuthenticationSettingsProviderClient(EndpointType type, string server, int port, bool isSecure = false) : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure)) { }


        public AdminPrincipal AdminPrincipal { get; set; }

        public PublicApiSettings GetPublicApiSettings()
        {
            return Channel.GetPublicApiSettings();
        }
    }

    /// <summary>
    /// Client with one call that fetches PingSettings from the service on each invocation.
    /// </summary>
    public class PingIntegrationProviderClient : ClientBase<IPingIntegrationProvider>, IPingIntegrationProvider, IAdminPrincipalClient
    {
        public PingIntegrationProviderClient() { }

        public PingIntegrationProviderClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public PingIntegrationProviderClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public PingIntegrationProviderClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public PingIntegrationProviderClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public PingIntegrationProviderClient(EndpointType type, string server, int port, bool isSecure = false) : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure)) { }


        public AdminPrincipal AdminPrincipal { get; set; }

        public PingSettings GetPingSettings()
        {
            return Channel.GetPingSettings();
        }
    }

    /// <summary>
    /// Client for the update contract; a long id selects an update in most calls, while
    /// CheckAsyncOperation takes a Guid instead.
    /// </summary>
    public class ProductUpdateApiClient : ClientBase<IProductUpdateApi>, IProductUpdateApi, IAdminPrincipalClient
    {
        public ProductUpdateApiClient() { }

        public ProductUpdateApiClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public ProductUpdateApiClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public ProductUpdateApiClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public ProductUpdateApiClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public ProductUpdateApiClient(EndpointType type, string server, int port, bool isSecure = false) : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure)) { }


        public AdminPrincipal AdminPrincipal { get; set; }

        public void ScheduleUpdate(long id, DateTime dateTime)
        {
            Channel.ScheduleUpdate(id, dateTime);
        }

        public void SkipUpdate(long id)
        {
            Channel.SkipUpdate(id);
        }

        public void CancelScheduleUpdate(long id)
        {
            Channel.CancelScheduleUpdate(id);
        }

        /// <summary>
        /// Callers that omit productId send the fixed default string shown; C# compiles that
        /// default into each call site, so changing it takes effect only for callers rebuilt
        /// afterwards.
        /// </summary>
        public ProductUpdateInformation GetProductUpdateInformation(string productId = "31ba0df9-0727-4bb0-a42d-953efb28de6c")
        {
            return Channel.GetProductUpdateInformation(productId);
        }

        public List<ProductUpdateInformation> GetAllProductsUpdateInformation()
        {
            return Channel.GetAllProductsUpdateInformation();
        }

        public AsyncOperationResponse CheckForUpdatesAsync()
        {
            // Despite the name this is an ordinary blocking call that returns an
            // AsyncOperationResponse rather than a Task; it returns once the service replies.
            return Channel.CheckForUpdatesAsync();
        }

        public AsyncOperationResponse CheckAsyncOperation(Guid id)
        {
            return Channel.CheckAsyncOperation(id);
        }

        public void UpdateNow(long id)
        {
            Channel.UpdateNow(id);
        }

        public DateTime? GetLastCheckForUpdates()
        {
            // A null result is passed through as is, so callers must handle the DateTime? having
            // no value.
            return Channel.GetLastCheckForUpdates();
        }

        public List<WebPortalAlert> GetWebPortalAlerts()
        {
            return Channel.GetWebPortalAlerts();
        }

        public bool IsSubscriberUpdateAvailability(long updateId, string productId, string subscriberVersion)
        {
            return Channel.IsSubscriberUpdateAvailability(updateId, productId, subscriberVersion);
        }

        public DateTime? ReScheduleSubscriberForNextAvailableWindow(long updateId,string productId)
        {
            return Channel.ReScheduleSubscriberForNextAvailableWindow(updateId, productId);
        }

        public long SetAlertFlags(long updateId,long flags)
        {
            // flags is sent and the long result returned without any change on this side.
            return Channel.SetAlertFlags(updateId, flags);
        }

    }

    /// <summary>
    /// Client for license, activation, trial and telemetry calls; the void methods report failure
    /// only by throwing.
    /// </summary>
    public class LicenseActivationClient : ClientBase<ILicenseActivation>, ILicenseActivation, IAdminPrincipalClient
    {
        public LicenseActivationClient() { }

        public LicenseActivationClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public LicenseActivationClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public LicenseActivationClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public LicenseActivationClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public LicenseActivationClient(EndpointType type, string server, int port, bool isSecure = false) : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure)) { }


        public AdminPrincipal AdminPrincipal { get; set; }

        public UpdateTelemetrySettingsData GetTelemetrySettings()
        {
            return Channel.GetTelemetrySettings();
        }

        public void UpdateTelemetrySetting(UpdateTelemetrySettingsData data)
        {
            Channel.UpdateTelemetrySetting(data);
        }

        public void UpdateLeadInfo(LeadRegInfo lead)
        {
            Channel.UpdateLeadInfo(lead);
        }

        public void StartTrial()
        {
            Channel.StartTrial();
        }


        public void UpdateInstallationDetails(UpdateInstallDetailsInfo updateDetails)
        {
            Channel.UpdateInstallationDetails(updateDetails);
        }

        public UpdateInstallDetailsInfo GetInstallationDetails()
        {
            return Channel.GetInstallationDetails();
        }


        public string GetOfflineActivationContent()
        {
            // The activation content travels as a plain string in both directions;
            // SetOfflineActivationContent sends data unchanged.
            return Channel.GetOfflineActivationContent();
        }

        public void SetOfflineActivationContent(string data)
        {
            Channel.SetOfflineActivationContent(data);
        }


        public bool IsServerAvailable()
        {
            // Returns the service's answer; if the service itself cannot be reached the call
            // throws rather than returning false.
            return Channel.IsServerAvailable();
        }

        public void ValidateActivation()
        {
            Channel.ValidateActivation();
        }

        public void UpdateLicenseFromCloud()
        {
            Channel.UpdateLicenseFromCloud();
        }

        public void SendActivationCode(string customerEmail)
        {
            Channel.SendActivationCode(customerEmail);
        }

        public ActivationResponse ApplyActivationCode(string activationCode)
        {
            return Channel.ApplyActivationCode(activationCode);
        }


        public List<SubscriptionData> GetSubscriptions()
        {
            return Channel.GetSubscriptions();
        }
    }


    /// <summary>
    /// Client for the session-based update contract; its endpoint constructor differs from the
    /// other clients only in the address it builds.
    /// </summary>
    public class SessionCallbackProductUpdateApiClient :ClientBase<ISessionCallbackProductUpdateApi>, ISessionCallbackProductUpdateApi, IAdminPrincipalClient
    {
        public SessionCallbackProductUpdateApiClient() { }

        public SessionCallbackProductUpdateApiClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

        public SessionCallbackProductUpdateApiClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public SessionCallbackProductUpdateApiClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }

        public SessionCallbackProductUpdateApiClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Unlike the other clients, GetEndpointAddress receives two more arguments here, false and
        /// the contract name string produced by nameof, so this client's address is built
        /// differently from ProductUpdateApiClient's.
        /// </summary>
        public SessionCallbackProductUpdateApiClient(EndpointType type, string server, int port, bool isSecure = false) : base(BindingFactory.GetBinding(type, isSecure), BindingFactory.GetEndpointAddress(type, server, port, isSecure, false, nameof(ISessionCallbackProductUpdateApi))) { }


        public AdminPrincipal AdminPrincipal { get; set; }

        public List<ProductUpdateInformation> CheckForUpdates(TimeSpan timeout)
        {
            // timeout is sent to the service as a TimeSpan argument; it does not change the
            // client's own send or receive timeouts, which come from the binding.
            return Channel.CheckForUpdates(timeout);
        }

        public void ScheduleUpdate(long id, DateTime dateTime)
        {
            Channel.ScheduleUpdate(id, dateTime);
        }

        public PostUpdateContext GetPostUpdateContext()
        {
            return Channel.GetPostUpdateContext();
        }
    }
}
