/*
 * Data contracts passed between services and clients: high-availability database settings and
 * connection test results, replication connection checks, activation and lead registration data,
 * environment inventory, subscription records, host process details, schedule target ids and web
 * portal settings. Classes marked DataContract are serialized through their DataMember properties;
 * the environment data classes carry no attributes at all, and three partial classes add
 * DataMember properties to their types. The only logic is in GetDbName, which falls back to a
 * default name when a database name is blank, and in ProductIds.GetProductName, which turns
 * product id strings into display names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{

    #region [-  HighAvailability  -]
    /// <summary>
    /// Connection settings for the high-availability databases: ConnectionType and AuthType choose
    /// how to connect, and GetDbName picks the configuration database or the MH database name.
    /// </summary>
    [Serializable]
    [DataContract]
    public class HighAvailabilitySettings
    {
        [DataMember]
        public string  ServerName { get; set; }
        [DataMember]
        public string Username { get; set; }
        /// <summary>
        /// Password is a data member and travels with the contract. EncPassword below is kept out
        /// of binary, data-contract and XML serialization, so it exists only in the process that
        /// set it.
        /// </summary>
        [DataMember]
        public string Password { get; set; }
        /// <summary>
        /// EncPassword is a public field rather than a property because NonSerialized can only be
        /// applied to fields.
        /// </summary>
        [NonSerialized]
        [IgnoreDataMember]
        [XmlIgnore]
        public SecureString EncPassword;
        [DataMember]
        public string DatabaseName { get; set; }
        [DataMember]
        public string DatabasePath { get; set; }
        [DataMember]
        public string MHDatabaseName { get; set; }
        [DataMember]
        public string MHDatabasePath { get; set; }
        [DataMember]
        public string AdditionalConnectionString { get; set; }
        [DataMember]
        public bool TrustServerCert { get; set; }
        [DataMember]
        public string HostNameInCert { get; set; }
        [DataMember]
        public string Encrypt { get; set; }
        [DataMember]
        public DatabaseConnectionType ConnectionType { get; set; }
        [DataMember]
        public DatabaseAuthType AuthType { get; set; }

        /// <summary>
        /// A blank or whitespace name falls back to a fixed default for each database kind, so
        /// MHDatabaseName set to "  " still yields a usable name. Any HADatabaseType other than
        /// MHDb and ConfigurationDb returns an empty string.
        /// </summary>
        public string GetDbName(HADatabaseType dbTtype)
        {
            if (dbTtype == HADatabaseType.MHDb)
            {
                return string.IsNullOrWhiteSpace(this.MHDatabaseName) ? "DaltatorAdministratorMH" : this.MHDatabaseName;
            }
            else if (dbTtype == HADatabaseType.ConfigurationDb)
            {
                return string.IsNullOrWhiteSpace(this.DatabaseName) ? "DaltatorAdministrator" : this.DatabaseName;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Identifies a service by Guid and FQDN; SyncAtDate is nullable, so a record can carry no sync
    /// time.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ServiceInfoRecord
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public string Fqdn { get; set; }
        [DataMember]
        public Nullable<DateTime> SyncAtDate { get; set; }
    }

    /// <summary>
    /// Unlike ServiceInfoRecord, this keeps the id as a string and adds an address, display name,
    /// version and publisher flag.
    /// </summary>
    [Serializable]
    [DataContract]
    public class HAServiceInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Ip { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public bool IsPublisher { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public Nullable<DateTime> SyncAtDate { get; set; }
    }

    /// <summary>
    /// Outcome of a database connection test: Success with ErrorMessage, the versions read from the
    /// configuration and MH databases next to the current versions, the publisher's identity and
    /// hash, the server hash, the SQL version and DbTestFlagsEnum flags.
    /// </summary>
    [Serializable]
    [DataContract]
    public class TestDbConnectionResult
    {
        [DataMember]
        public bool Success { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
        [DataMember]
        public string DbVersion { get; set; }
        [DataMember]
        public string DbMHVersion { get; set; }
        [DataMember]
        public string CurrentVersion { get; set; }
        [DataMember]
        public string CurrentMHVersion { get; set; }
        [DataMember]
        public string PublisherFqdn { get; set; }
        [DataMember]
        public string PublisherVersion { get; set; }
        [DataMember]
        public string ServerVersion { get; set; }
        [DataMember]
        public byte[] PublisherHash { get; set; }
        [DataMember]
        public byte[] ServerHash { get; set; }
        [DataMember]
        public string SqlVersion { get; set; }

        [DataMember]
        public DbTestFlagsEnum Flags { get; set; }
    }

    /// <summary>
    /// Input for a replication connection check; CheckReplicationConnectionResult below carries the
    /// connected server's version and FQDN back.
    /// </summary>
    [Serializable]
    [DataContract]
    public class CheckReplicationConnectionContext
    {
        [DataMember]
        public string SubscriberVersion { get; set; }
        [DataMember]
        public string ServerName { get; set; }
        [DataMember]
        public string ReplServerSubscrId { get; set; }
    }

    [Serializable]
    [DataContract]
    public class CheckReplicationConnectionResult
    {
        [DataMember]
        public string ConnectedServerVersion { get; set; }
        [DataMember]
        public string ServerFQDN { get; set; }
    }
    #endregion
    #region [-  UpdateTelemetrySettingsData  -]
    public partial class UpdateTelemetrySettingsData
    {
        [DataMember]
        public bool AllowSendingTelemetry { get; set; }
    }
    #endregion
    #region [-   Online Activation service  -]
    [Serializable]
    [DataContract]
    public class ActivationResponse
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string OrganizationName { get; set; }
    }

    public partial class UpdateInstallDetailsInfo
    {
        /// <summary>
        /// Nullable, so the value can stay null instead of being forced to true or false.
        /// </summary>
        [DataMember]
        public bool? IsProdInstallation { get; set; }
    }

    public partial class LeadRegInfo
    {
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string Surname { get; set; }
        [DataMember]
        public string Company { get; set; }
        [DataMember]
        public string CompanyWebSite { get; set; }
        [DataMember]
        public string Country { get; set; }
        [DataMember]
        public string State { get; set; }
        [DataMember]
        public string CompanySize { get; set; }
    }
    #endregion
    #region [-   Environment Data   -]
    /// <summary>
    /// The environment data classes carry no serialization attributes, so a serializer that takes
    /// public properties by default, as Newtonsoft.Json does, writes every property.
    /// </summary>
    public class EnvDataFormatOffice
    {
        public Dictionary<string, int> Licenses { get; set; }

        public Dictionary<string, Dictionary<string, string>> LicenseStats { get; set; }

        public int Total { get; set; }

        public string Tenant { get; set; }

        /// <summary>
        /// A nullable bool keeps an unset value distinct from false.
        /// </summary>
        public bool? HasExo { get; set; }

        public string CapabilityStatus { get; set; }
    }

    /// <summary>
    /// Value type of EnvDataFormatAD.Domains: a licensed flag and a count for each dictionary key.
    /// </summary>
    public class EnvDataFormatADDomains
    {
        public bool IsLicensed { get; set; }

        public int Count { get; set; }
    }

    public class EnvDataFormatAD
    {
        public Dictionary<string, EnvDataFormatADDomains> Domains { get; set; }

        public int Total { get; set; }
    }

    /// <summary>
    /// Root of the environment data, with an Office and an AD section; either is null until
    /// assigned.
    /// </summary>
    public class EnvDataFormat
    {
        public EnvDataFormatOffice Office { get; set; }

        public EnvDataFormatAD AD { get; set; }
    }
    #endregion
    #region [-   Subscription Service  -]

    /// <summary>
    /// Subscription record: product id and name, feature list, type and status enums, optional
    /// start and expiration dates, optional user counts and a message.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SubscriptionData
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string ProductId { get; set; }

        [DataMember]
        public string ProductName { get; set; }

        [DataMember]
        public List<string> Features { get; set; }

        [DataMember]
        public SubscriptionTypeEnum SubscriptionType { get; set; }

        [DataMember]
        public SubscriptionStatusEnum Status { get; set; }

        [DataMember]
        public DateTime? StartDate { get; set; }

        [DataMember]
        public DateTime? ExpirationDate { get; set; }
        [DataMember]
        public int? AdUsersCount { get; set; }
        [DataMember]
        public int? CloudOrHybridUsersCount { get; set; }

        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// Product id strings. GetProductName maps CyverexAdmin and Extensions to display names but has
    /// no case for Licenses, so that id comes back unchanged.
    /// </summary>
    public static class ProductIds
    {
        public const string CyverexAdmin   = "31ba0df9-0727-4bb0-a42d-953efb28de6c";

        public const string Extensions  = "215d14b0-5efc-4f6c-9836-7ac77acaa85b";
        public const string Licenses    = "13427f29-8ee8-4c71-abdc-ff46397e0e3d";


        /// <summary>
        /// Comparison uses OrdinalIgnoreCase, so an id in upper case still matches; any unmatched
        /// id, including null, is returned as given.
        /// </summary>
        public static string GetProductName(string productId)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(productId, CyverexAdmin))
            {
                return "Daltator Administrator";
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals(productId, ProductIds.Extensions))
            {
                return "Daltator Administrator Extension Pack and Microsoft 365 License";
            }
            return productId;
        }
    }

    #endregion
    #region [-   HostProcessInfo   -]
    /// <summary>
    /// Peak total with the time it was reached, if known, plus the current list of per-process
    /// entries.
    /// </summary>
    [Serializable]
    [DataContract]
    public class HostProcessDetails
    {
        [DataMember]
        public long PeakTotal { get; set; }

        [DataMember]
        public DateTime? WhenPeakTotal { get; set; }

        [DataMember]
        public List<HostProcessInfo> CurrentProcessInfo { get; set; }
    }

    [Serializable]
    [DataContract]
    public class HostInfoQueryContext
    {
        [DataMember]
        public bool ReturnRecycled { get; set; }
    }
    #endregion


    #region [- ExecuteOnSchedule -]
    /// <summary>
    /// Fixed Guid values used as schedule targets for all services, the originating service or the
    /// publisher service. They are static readonly because C# cannot declare a Guid as const.
    /// </summary>
    public static class ExecuteOnSchedule
    {
        public static readonly Guid AllServices = new Guid("00000000-0000-0002-0000-000000000000");
        public static readonly Guid OnOriginatorService = new Guid("00000000-0000-0001-0000-000000000000");
        public static readonly Guid OnPublisherService = new Guid("00000000-0000-0003-0000-000000000000");
    }
    #endregion

    /// <summary>
    /// The explicit Name and Namespace in DataContract fix the wire contract name, so renaming or
    /// moving the class does not change what peers exchange.
    /// </summary>
    [Serializable]
    [DataContract(Name = "WebPortalSettings", Namespace = "http://Cyverex.PolicyManager")]
    public class WebPortalSettings
    {
        /// <summary>
        /// Images travel as raw bytes, and their names are kept separately in LogoImageName and
        /// BackgroundImageName.
        /// </summary>
        [DataMember]
        public byte[] LogoImage { get; set; }

        [DataMember]
        public byte[] BackgroundImage { get; set; }

        /// <summary>
        /// The class sets no defaults, so AllowedAuthMethods, PolicyWebStrings and CustomMessages
        /// are null until assigned or deserialized.
        /// </summary>
        [DataMember]
        public List<AuthMethod> AllowedAuthMethods { get; set; }

        [DataMember]
        public bool EnableEntraIdApplicationProxy { get; set; }

        [DataMember]
        public string DefaultDomainName { get; set; }

        [DataMember]
        public bool DisableFallbackToSignInForm { get; set; }

        [DataMember]
        public bool SupportPasswordChangeAtNextLogin { get; set; }

        [DataMember]
        public bool AllowO365ExternalUsers { get; set; }

        /// <summary>
        /// The lifetimes use different units: minutes for access tokens and hours for refresh
        /// tokens, so 60 and 24 mean one hour and one day.
        /// </summary>
        [DataMember]
        public int AccessTokenLifetimeMinutes { get; set; }

        [DataMember]
        public int RefreshTokenLifetimeHours { get; set; }

        [DataMember]
        public string BackgroundImageName { get; set; }

        [DataMember]
        public string LogoImageName { get; set; }

        [DataMember]
        public bool HideSelfServiceLinks { get; set; }

        [DataMember]
        public bool HideKeepMeSignedIn { get; set; }

        [DataMember]
        public bool EnableEnterpriseSearch { get; set; }

        [DataMember]
        public List<PolicyWebString> PolicyWebStrings { get; set; }

        [DataMember]
        public string ExternalUrl { get; set; }

        [DataMember]
        public bool EnableDoubleClick { get; set; }

        [DataMember]
        public string DefaultObjectsNumber { get; set; }

        [DataMember]
        public bool ShowTicket { get; set; }

        [DataMember]
        public bool ShowComment { get; set; }

        [DataMember]
        public List<CustomMessage> CustomMessages { get; set; }
    }
}
