using System.Collections.Generic;
using System.ServiceModel;

namespace Cyverex.PolicyManager.Common {
    /// <summary>
    /// Service contract.
    /// </summary>
    [ServiceContract(Namespace = WcfNamespaces.Common, Name = nameof(ILicenseActivation))]
    public interface ILicenseActivation {

        /// <summary>
        /// Get telemetry settings
        /// </summary>
        [OperationContract]
        UpdateTelemetrySettingsData GetTelemetrySettings();

        /// <summary>
        /// Update telemetry settings
        /// </summary>
        [OperationContract]
        void UpdateTelemetrySetting(UpdateTelemetrySettingsData data);

        /// <summary>
        /// Check if Activation Server is available
        /// </summary>
        [OperationContract]
        bool IsServerAvailable();

        /// <summary>
        /// Send activation code to Customer Email
        /// </summary>
        /// <param name="customerEmail">Customer's email.</param>
        [OperationContract]
        void SendActivationCode(string customerEmail);

        /// <summary>
        /// Send Activation Code to Lisence Server
        /// </summary>
        /// <param name="activationCode">Activation Code to be sent</param>
        /// <returns>Subscription Data</returns>
        [OperationContract]
        ActivationResponse ApplyActivationCode(string activationCode);

        /// <summary>
        /// Get list of subcriptions
        /// </summary>
        /// <returns>List of SubscriptionData</returns>
        [OperationContract]
        List<SubscriptionData> GetSubscriptions();

        /// <summary>
        /// Update Lead Information in License Server
        /// </summary>
        [OperationContract]
        void UpdateLeadInfo(LeadRegInfo lead);

        /// <summary>
        /// Start Trial License
        /// </summary>
        [OperationContract]
        void StartTrial();

        /// <summary>
        /// Update the Installation Details.
        /// </summary>
        [OperationContract]
        void UpdateInstallationDetails(UpdateInstallDetailsInfo updateDetails);

        /// <summary>
        /// Get the Installation Details.
        /// </summary>
        [OperationContract]
        UpdateInstallDetailsInfo GetInstallationDetails();

        /// <summary>
        /// Method to get Offline Activation Content
        /// </summary>
        [OperationContract]
        string GetOfflineActivationContent();

        /// <summary>
        /// Method to set Offline Activation Content
        /// </summary>
        [OperationContract]
        void SetOfflineActivationContent(string data);

        /// <summary>
        /// Method to validate activation
        /// </summary>
        [OperationContract]
        void ValidateActivation();

        /// <summary>
        /// Method to update the license from cloud
        /// </summary>
        [OperationContract]
        void UpdateLicenseFromCloud();
    }
}
