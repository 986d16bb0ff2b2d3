/*
 * Defines the data contracts the agent exchanges with its server: action results that report an
 * ExecutionResult with error and warning lists, the command envelope, settings, and host, cloud
 * VM, DNS, domain controller and backup metadata models. Exceptions reach results through
 * ToExecutionError, which first unwraps a single-item AggregateException, and
 * ActionResult.AddException then stores the error through AddError. Errors and warnings are
 * deduplicated by message twice: AddError and AddWarning refuse a second entry with an equal
 * message, and the Errors and Warnings getters drop duplicates again, which also covers arrays
 * assigned through the setters. Results whose constructors don't pass an ExecutionResult to the
 * base start at success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyverex.Agent.ForestRecovery.Core.Contracts
{
    /// <summary>
    /// Converts exceptions into the serializable ExecutionError shape used in results.
    /// </summary>
    public static class ExceptionExtension
    {
        /// <summary>
        /// Code and type come from the outer exception after StripAggregate, and the message
        /// collects messages from the exception chain. With joinInnerMessages false only the outer
        /// message is kept. With true it follows InnerException links, and stops at a null message
        /// or at a message that contains one already collected. Example: outer 'copy failed' with
        /// inner 'access denied' and joinInnerMessages true gives both messages joined by CRLF. An
        /// inner 'copy failed: access denied' would end the walk, because it contains 'copy
        /// failed'. Returns null for a null exception.
        /// </summary>
        public static ExecutionError ToExecutionError(this Exception exception, bool joinInnerMessages = false)
        {
            if (exception == null)
            {
                return null;
            }
            // Unwrapping first means that an AggregateException with one inner exception reports
            // that inner exception's HResult, type and message.
            exception = exception.StripAggregate();
            var error = new ExecutionError
            {
                code = GetCode(exception),
                type = exception.GetType().FullName
            };
            // A set, so an exact repeat of a message is never stored twice.
            var messages = new HashSet<string>();
            while (exception != null)
            {
                // Once the first message is collected, the loop stops unless inner messages were
                // requested.
                if (!joinInnerMessages && messages.Any())
                {
                    break;
                }
                var message = GetMessage(exception);
                // The containment test ends the walk when an inner message repeats or embeds a
                // collected one, so wrapped messages are not shown twice.
                if (message == null || messages.Any(m => message.Contains(m)))
                {
                    break;
                }
                messages.Add(message);
                exception = exception.InnerException;
            }
            // A single collected message comes out unchanged; several are separated by CRLF.
            error.message = string.Join("\r\n", messages);
            return error;
        }
        /// <summary>
        /// Unwraps one level only, and only when the aggregate holds exactly one inner exception.
        /// An aggregate with several inner exceptions, or any other exception, is returned as is,
        /// so its own message is reported.
        /// </summary>
        public static Exception StripAggregate(this Exception exception)
        {
            if (exception is AggregateException aggregateException)
            {
                if (aggregateException.InnerExceptions != null && aggregateException.InnerExceptions.Count == 1)
                {
                    return aggregateException.InnerExceptions.First();
                }
            }
            return exception;
        }
        private static string GetCode(Exception exception)
        {
            // The HResult as signed decimal text.
            return exception.HResult.ToString();
        }
        private static string GetMessage(Exception exception)
        {
            return exception.Message;
        }
    }
}
namespace Cyverex.Agent.ForestRecovery.Core.Contracts
{
    /// <summary>
    /// Flat record of one finding, with every field held as text, attached to health-check test
    /// results through bpaResults.
    /// </summary>
    public class BpaResult
    {
        public string Category { get; set; }
        public string Compliance { get; set; }
        public string ComputerName { get; set; }
        public string Context { get; set; }
        public string Excluded { get; set; }
        public string Help { get; set; }
        public string Impact { get; set; }
        public string ModelId { get; set; }
        public string NeutralCategory { get; set; }
        public string NeutralSeverity { get; set; }
        public string Problem { get; set; }
        public string Resolution { get; set; }
        public string ResultId { get; set; }
        public string ResultNumber { get; set; }
        public string RuleId { get; set; }
        public string Severity { get; set; }
        public string Source { get; set; }
        public string SubModelId { get; set; }
        public string Title { get; set; }
    }
    /// <summary>
    /// Error or warning entry; message is also the key ActionResult uses to deduplicate entries.
    /// </summary>
    public class ExecutionError
    {
        public string message { get; set; }
        public string code { get; set; }
        public string type { get; set; }
    }
    /// <summary>
    /// Describes one health-check test to run, with its arguments as plain strings.
    /// </summary>
    public class HealthCheckTest
    {
        public string name { get; set; }
        public string displayName { get; set; }
        public string[] args { get; set; }
    }
    /// <summary>
    /// Outcome of one test, with its own error and warning arrays kept separate from the enclosing
    /// HealthCheckActionResult's lists.
    /// </summary>
    public class HealthCheckTestResult
    {
        public string test { get; set; }
        public string message { get; set; }
        public ExecutionError[] errors { get; set; }
        public ExecutionError[] warnings { get; set; }
        public ExecutionResult executionResult { get; set; }
        public BpaResult[] bpaResults { get; set; }
    }
}
#pragma warning disable CS8618
#pragma warning disable CS8625
#pragma warning disable CS8764
#pragma warning disable CS0109
#pragma warning disable CS1711
namespace Cyverex.Agent.ForestRecovery.Contracts
{
    using Cyverex.Agent.ForestRecovery.Core.Contracts;
    using Cyverex.Agent.ForestRecovery.Contracts.Models;
    using Cyverex.Agent.ForestRecovery.Common.Contracts.Models.Logging;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    /// <summary>
    /// Represents a result of a backup, copy or DC promotion opertion.
    /// This class is inherited by all models of action results.
    /// Action result is sent back to the server as a response to an agent command(aka Task in the server).
    /// Action result instances should never be created directly.
    /// Use one of inherited classes instead e.g. <see cref="SimpleActionResult"/> or <see cref="SuccessWithWarningsActionResult"/>.
    /// It is mandatory to set ExecutionResult property in client code.
    /// There can be any number of <see cref="ExecutionError"/> / warnings in a result instance.
    /// Errors / warnings are appended to task node messages on the server.
    /// </summary>
    public class ActionResult
    {
        /// <summary>
        /// Each of these static fields holds one instance that is shared by every caller using that
        /// field.
        /// </summary>
        public static readonly ActionResult Empty = new ActionResult();

        /// <summary>
        /// Succeeded is true and ExecutionResult stays at the default success.
        /// </summary>
        public static readonly SimpleActionResult GenericSuccess = new SimpleActionResult(true);

        /// <summary>
        /// Passes failure explicitly, because the one-argument SimpleActionResult constructor would
        /// leave ExecutionResult at success.
        /// </summary>
        public static readonly SimpleActionResult GenericFailure = new SimpleActionResult(false, ExecutionResult.failure);
        /// <summary>
        /// An already completed task that wraps GenericSuccess, for handlers that return
        /// Task&lt;ActionResult&gt; without awaiting anything.
        /// </summary>
        public static readonly Task<ActionResult> SuccessTaskResult = Task.FromResult((ActionResult)GenericSuccess);
        /// <summary>
        /// Backing lists start null and are created by the first AddError or AddWarning call or by
        /// the array setters. Until then Errors and Warnings return null rather than an empty
        /// array.
        /// </summary>
        private List<ExecutionError> errors;
        private List<ExecutionError> warnings;
        /// <summary>
        /// Initializes an instance of an ActionResult
        /// </summary>
        public ActionResult()
        {
            // The default is success, so a derived result built through this constructor reports
            // success unless ExecutionResult is set later.
            this.ExecutionResult = ExecutionResult.success;
        }
        /// <summary>
        /// Initializes an instance of an ActionResult
        /// </summary>
        /// <param name="executionResult">Specifies the execution result.</param>
        public ActionResult(ExecutionResult executionResult)
        {
            this.ExecutionResult = executionResult;
        }
        /// <summary>
        /// Sets the execution result of an action.
        /// The value must be set before returning a result from an action handler.
        /// </summary>
        public ExecutionResult ExecutionResult { get; set; }
        /// <summary>
        /// Gets or sets a list of <see cref="ExecutionError"/> associated with an action.
        /// ExecutionError(s) are errors that do not lead to a termination of the agent.
        /// They are transferred as a whole and added to the node messages on the server.
        /// </summary>
        public ExecutionError[]? Errors
        {
            // Builds a new array on each read and keeps the first entry for each message. Entries
            // with a null message, including null entries, share one key, so only the first of
            // them survives.
            get => errors?.DistinctBy(m => m?.message).ToArray();
            // Copies the incoming array into a new list, so later AddError calls don't write into
            // the caller's array. Assigning null clears the list.
            set => errors = value?.ToList();
        }
        /// <summary>
        /// Gets or sets a list of <see cref="ExecutionError"/> associated with an action.
        /// ExecutionError(s) are errors that do not lead to a termination of the agent.
        /// They are transferred as a whole and added to the node messages on the server.
        /// </summary>
        public ExecutionError[]? Warnings
        {
            // Applies the same first-entry-per-message deduplication as Errors, to the warnings
            // list.
            get => warnings?.DistinctBy(m => m?.message).ToArray();
            set => warnings = value?.ToList();
        }
        /// <summary>
        /// Converts with ToExecutionError's defaults, so only the outer message is kept after a
        /// single-item AggregateException is unwrapped. Returns false when an error with the same
        /// message is already stored.
        /// </summary>
        public bool AddException(Exception ex)
        {
            return AddError(ex.ToExecutionError());
        }
        /// <summary>
        /// Appends unless an error with an equal message is already stored, and returns whether it
        /// was added. A null error compares as a null message, so it is added only when no stored
        /// entry has a null message. Example: adding 'disk full' twice returns true, then false,
        /// and leaves one entry.
        /// </summary>
        public bool AddError(ExecutionError error)
        {
            if (this.errors == null)
            {
                this.errors = new List<ExecutionError>();
            }
            if (!this.errors.Any(m => m?.message == error?.message))
            {
                this.errors.Add(error);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same rule as AddError, applied to the separate warnings list, so a message already
        /// stored as an error can still be added as a warning.
        /// </summary>
        public bool AddWarning(ExecutionError error)
        {
            if (this.warnings == null)
            {
                this.warnings = new List<ExecutionError>();
            }
            if (!this.warnings.Any(m => m?.message == error?.message))
            {
                this.warnings.Add(error);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
    /// <summary>
    /// Adds a typed Output payload; the constructors without an ExecutionResult keep the base
    /// default of success.
    /// </summary>
    public class ActionResult<T> : ActionResult
    {
        public ActionResult()
        {
        }
        public ActionResult(T output)
        {
            this.Output = output;
        }
        public ActionResult(T output, ExecutionResult executionResult) : base(executionResult)
        {
            this.Output = output;
        }
        public T Output { get; set; }
    }
    /// <summary>
    /// Succeeded is independent of ExecutionResult: the constructors taking only the flag leave
    /// ExecutionResult at success even when the flag is false.
    /// </summary>
    public class SimpleActionResult : ActionResult
    {
        public SimpleActionResult()
        {
        }
        public SimpleActionResult(bool succeeded)
        {
            this.Succeeded = succeeded;
        }
        public SimpleActionResult(bool succeeded, ExecutionResult executionResult) : base(executionResult)
        {
            this.Succeeded = succeeded;
        }
        public bool Succeeded { get; set; }
    }
    public class SuccessWithWarningsActionResult : SimpleActionResult
    {
        public SuccessWithWarningsActionResult()
        {
        }
        /// <summary>
        /// Marks the result succeeded with ExecutionResult warning, and wraps each string as an
        /// ExecutionError holding only a message. A null sequence leaves Warnings null. Repeated
        /// strings stay in the list but are dropped when Warnings is read.
        /// </summary>
        public SuccessWithWarningsActionResult(IEnumerable<string>? warnings) : base(true, ExecutionResult.warning)
        {
            this.Warnings = warnings?.Select(m => new ExecutionError { message = m }).ToArray();
        }
    }
    public class AgentInfo
    {
        public HostInfo hostInfo { get; set; }
        public string version { get; set; }
    }
    /// <summary>
    /// Settings payload that groups the logging, restore, backup and miscellaneous sections with a
    /// disabled flag.
    /// </summary>
    public class AgentSettings
    {
        public bool disabled { get; set; }
        public loggingSettings loggingSettings { get; set; }
        public restoreSettings restoreSettings { get; set; }
        public backupSettings backupSettings { get; set; }
        public miscSettings miscSettings { get; set; }
    }
    /// <summary>
    /// level uses the logging enum from the common contracts, while serverLevel uses
    /// MessageSeverity, so the two thresholds are set independently.
    /// </summary>
    public class loggingSettings
    {
        public string folderPath { get; set; }
        public string maxFileSize { get; set; }
        public int maxFileCount { get; set; }
        public string logPattern { get; set; }
        public Cyverex.Agent.ForestRecovery.Common.Contracts.Models.Logging.logLevel level { get; set; }
        public MessageSeverity serverLevel { get; set; }
        public string errorsLogMaxFileSize { get; set; }
        public int errorsLogsMaxFileCount { get; set; }
    }
    public class restoreSettings
    {
        public string mountBackupRootPath { get; set; }
        public DsrmAdminLogon dsrmAdminLogon { get; set; }
    }
    /// <summary>
    /// Every value is nullable, so a payload that omits a setting leaves it null rather than zero.
    /// Property names are used exactly as spelled.
    /// </summary>
    public class backupSettings
    {
        public ulong? maxVhdxSizeMb { get; set; }
        public ulong? minVhdxFreeSpaceMb { get; set; }
        public uint? minVhdxFreeSpaceRatio { get; set; }
        public int? vssRertyableErrorAttempts { get; set; }
        public int? vssRertyableErrorPollingTimeout { get; set; }
        public int? wmiPollingTimeout { get; set; }
        public int? wmiRetryCount { get; set; }
    }
    /// <summary>
    /// Nullable timeouts and attempt counts; null means the value was not supplied.
    /// </summary>
    public class miscSettings
    {
        public int? workerPollingTimeout { get; set; }
        public int? commandPollingTimeout { get; set; }
        public int? heartBeatTimeout { get; set; }
        public int? resetPasswordAttempts { get; set; }
        public int? resetPasswordRetryTimeout { get; set; }
        public int? serviceControlTimeout { get; set; }
        public int? serviceControlAttempts { get; set; }
        public int? waitDNSTimeout { get; set; }
        public int? waitDNSAttempts { get; set; }
        public int? waitNTDSTimeout { get; set; }
        public int? waitNTDSAttempts { get; set; }
    }
    /// <summary>
    /// Nested shape with a compute section and a network section.
    /// </summary>
    public class AzureVirtualMachineMetadata
    {
        public VmMetadata compute { get; set; }
        public VmNetwork network { get; set; }
    }
    public class VmNetwork
    {
        /// <summary>
        /// The @ prefix lets the C# keyword interface serve as the property name, so the member's
        /// name is interface, without the prefix.
        /// </summary>
        public VmNetworkInterface[] @interface { get; set; }
    }
    public class VmIP4Address
    {
        public string privateIpAddress { get; set; }
        public string publicIpAddress { get; set; }
    }
    public class VmIP4Subnet
    {
        public string address { get; set; }
        public string prefix { get; set; }
    }
    public class VmNetworkIP4Settings
    {
        public VmIP4Address[] ipAddress { get; set; }
        public VmIP4Subnet[] subnet { get; set; }
    }
    public class VmNetworkIP6Settings
    {
        /// <summary>
        /// IPv6 entries are kept as raw JSON tokens rather than as a typed model.
        /// </summary>
        public JToken[] ipAddress { get; set; }
    }
    public class VmNetworkInterface
    {
        public VmNetworkIP4Settings ipv4 { get; set; }
        public VmNetworkIP6Settings ipv6 { get; set; }
        public string macAddress { get; set; }
    }
    public class OSProfile
    {
        public string computerName { get; set; }
        public string adminUsername { get; set; }
        public bool? disablePasswordAuthentication { get; set; }
    }
    public class SshPublicKey
    {
        public string path { get; set; }
        public string keyData { get; set; }
    }
    public class VmMetadata
    {
        public string azEnvironment { get; set; }
        public string evictionPolicy { get; set; }
        public bool isHostCompatibilityLayerVm { get; set; }
        public string licenseType { get; set; }
        public string location { get; set; }
        public string name { get; set; }
        public string offer { get; set; }
        public OSProfile osProfile { get; set; }
        public string osType { get; set; }
        public string placementGroupId { get; set; }
        public string platformFaultDomain { get; set; }
        public string platformUpdateDomain { get; set; }
        public string priority { get; set; }
        public string provider { get; set; }
        public SshPublicKey[] publicKeys { get; set; }
        public string publisher { get; set; }
        public string resourceGroupName { get; set; }
        public string resourceId { get; set; }
        public string sku { get; set; }
        public string subscriptionId { get; set; }
        public string version { get; set; }
        public string vmId { get; set; }
        public string vmScaleSetName { get; set; }
        public string vmSize { get; set; }
        public string zone { get; set; }
    }
    /// <summary>
    /// Flattened VM description with its addresses held as string arrays, referenced from
    /// HostInfo.vmInfo.
    /// </summary>
    public class CloudVirtualMachine
    {
        public string name { get; set; }
        public string vmId { get; set; }
        public string size { get; set; }
        public string computerName { get; set; }
        public string subscriptionId { get; set; }
        public string resourceGroup { get; set; }
        public string operatingSystem { get; set; }
        public string[] publicIpAddresses { get; set; }
        public string[] internalIpAddresses { get; set; }
        public string privateDns { get; set; }
        public string region { get; set; }
    }
    /// <summary>
    /// Each constructor sets only one of Metadata and CompressedMetadata, so the other stays null.
    /// Both are get-only after construction.
    /// </summary>
    public class BackupActionResult : ActionResult
    {
        public BackupActionResult(BackupSetMetadata metadata)
        {
            this.Metadata = metadata;
        }
        public BackupActionResult(byte[] compressedMetadata)
        {
            this.CompressedMetadata = compressedMetadata;
        }
        public BackupSetMetadata Metadata { get; }
        public byte[] CompressedMetadata { get; }
    }
    /// <summary>
    /// Like BackupActionResult, except that CompressedMetadata can be replaced or cleared after
    /// construction, while Metadata stays get-only.
    /// </summary>
    public class BackupCopyActionResult : ActionResult
    {
        public BackupCopyActionResult(BackupSetMetadata metadata)
        {
            this.Metadata = metadata;
        }
        public BackupCopyActionResult(byte[] compressedMetadata)
        {
            this.CompressedMetadata = compressedMetadata;
        }
        public BackupSetMetadata Metadata { get; }
        public byte[]? CompressedMetadata { get; set; }
    }
    /// <summary>
    /// Domain and forest identity values; DomainSid and DefaultPartition are the ones marked
    /// nullable.
    /// </summary>
    public class BackupInfoResult : ActionResult
    {
        public string DCName { get; set; }
        public string DnsDomainName { get; set; }
        public string DnsForestName { get; set; }
        public string NetBIOSDomainName { get; set; }
        public FunctionalLevel DomainMode { get; set; }
        public FunctionalLevel ForestMode { get; set; }
        public string SiteName { get; set; }
        public Guid DomainGuid { get; set; }
        public string? DomainSid { get; set; }
        public string? DefaultPartition { get; set; }
    }
    /// <summary>
    /// Id and Name map to fixed members, and every other JSON property lands in Parameters.
    /// </summary>
    public class Command
    {
        public Command()
        {
            // Gives the dictionary a case-insensitive comparer, so that for example Path and path
            // find the same entry.
            this.Parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        }
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Newtonsoft.Json puts JSON properties that match no other member into this dictionary
        /// when deserializing, and writes its entries back as top-level properties when
        /// serializing.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object?> Parameters { get; set; }
    }
    /// <summary>
    /// Carries the promotion details; the ExecutionResult must be given to the constructor.
    /// </summary>
    public class DCPromoActionResult : ActionResult
    {
        public DCPromoActionResult(ExecutionResult executionResult) : base(executionResult)
        {
        }
        public DCPromoResult DCPromoResult { get; set; }
    }
    /// <summary>
    /// Single-address form of a delegation, with ipAddress held as one string.
    /// </summary>
    public class DnsZoneDelegation
    {
        public string zoneName { get; set; }
        public string nameServer { get; set; }
        public string childZoneName { get; set; }
        public string ipAddress { get; set; }
    }
    /// <summary>
    /// Stores the given per-test results as they are, without copying them. The overall
    /// ExecutionResult stays success unless it is set later.
    /// </summary>
    public class HealthCheckActionResult : ActionResult
    {
        public HealthCheckActionResult(IEnumerable<HealthCheckTestResult> testResults)
        {
            this.TestResults = testResults;
        }
        public IEnumerable<HealthCheckTestResult> TestResults { get; }
    }
    public class HostAddress
    {
        public string hostName { get; set; }
        public string ipAddress { get; set; }
    }
    /// <summary>
    /// Host description reused by AgentInfo, BackupSetMetadata and HostInfoActionResult.
    /// </summary>
    public class HostInfo
    {
        public string hostName { get; set; }
        public string domainName { get; set; }
        public string forestName { get; set; }
        public string osVersion { get; set; }
        public string systemId { get; set; }
        public DomainControllerMetadata dcInfo { get; set; }
        public DnsMetadata dnsMetadata { get; set; }
        public IpConfig ipConfig { get; set; }
        public CloudVirtualMachine vmInfo { get; set; }
    }
    public class HostInfoActionResult : ActionResult
    {
        public HostInfo HostInfo { get; set; }
    }
    /// <summary>
    /// Info may be null, and it is fixed once the object is constructed.
    /// </summary>
    public class RemoveBackupsResult : ActionResult
    {
        public RemoveBackupsResult(LocalStorageInfo? info)
        {
            this.Info = info;
        }
        public LocalStorageInfo? Info { get; }
    }
    /// <summary>
    /// Wraps per-location access checks and derives the overall outcome from them.
    /// </summary>
    public class StorageAccessResult : ActionResult
    {
        public StorageAccessResult(LocationAccessResult[] locations)
        {
            this.Locations = locations;
            // Only a non-empty array can change the outcome; null or empty keeps success.
            if (locations != null && locations.Any())
            {
                // Failure only when every location reports one. For example, two failing locations
                // out of three keep success. Per-location errors stay in Locations and are not
                // copied into Errors.
                if (locations.All(m => m.failure != null))
                {
                    this.ExecutionResult = ExecutionResult.failure;
                }
            }
        }
        public LocationAccessResult[] Locations { get; }
    }
    /// <summary>
    /// Get-only storage snapshot, set once through the constructor.
    /// </summary>
    public class StorageInfoResult : ActionResult
    {
        public StorageInfoResult(LocalStorageInfo info)
        {
            this.Info = info;
        }
        public LocalStorageInfo Info { get; }
    }
    /// <summary>
    /// Reports feature state as text, plus whether a reboot is needed; ExecutionResult comes from
    /// the constructor.
    /// </summary>
    public class WindowsFeatureActionResult : ActionResult
    {
        public WindowsFeatureActionResult(ExecutionResult executionResult) : base(executionResult)
        {
        }
        public bool rebootRequired { get; set; }
        public string state { get; set; }
    }
}
namespace Cyverex.Agent.ForestRecovery.Contracts.Models
{
    using Cyverex.Agent.ForestRecovery.Core.Contracts;
    /// <summary>
    /// Promotion outcome with a numeric errorCode, and flags for whether a reboot is required and
    /// whether to retry after it.
    /// </summary>
    public class DCPromoResult
    {
        public string message { get; set; }
        public string status { get; set; }
        public bool rebootRequired { get; set; }
        public bool retryAfterReboot { get; set; }
        public string context { get; set; }
        public int errorCode { get; set; }
    }
    /// <summary>
    /// Address and DNS server lists held as plain strings.
    /// </summary>
    public class IpConfig
    {
        public string[] ipAddresses { get; set; }
        public string[] dnsServers { get; set; }
    }
    /// <summary>
    /// size is nullable, so an unknown size stays distinct from zero.
    /// </summary>
    public class BackupComponent
    {
        public string name { get; set; }
        public long? size { get; set; }
        public string[] locations { get; set; }
    }
    /// <summary>
    /// Describes one storage target by storageId and path, with alternatePath listing additional
    /// paths.
    /// </summary>
    public class BackupLocation
    {
        public string storageId { get; set; }
        public string path { get; set; }
        public string[] alternatePath { get; set; }
        public string account { get; set; }
        public string key { get; set; }
        public bool useRestApi { get; set; }
        public Cyverex.ServiceManager.Schema.Contracts.Models.StorageManagement.storageClientType storageClientType { get; set; }
    }
    /// <summary>
    /// Metadata for one backup set, carried by backup and copy results either as this object or as
    /// compressed bytes. The completion time and size are nullable.
    /// </summary>
    public class BackupSetMetadata
    {
        public string id { get; set; }
        public string agentId { get; set; }
        public string hostName { get; set; }
        public string osVersion { get; set; }
        public string agentVersion { get; set; }
        public DateTime? backupDateTime { get; set; }
        public DateTime? completionDateTime { get; set; }
        public long? size { get; set; }
        public string parentBackupSetId { get; set; }
        public string chainId { get; set; }
        public string location { get; set; }
        public BackupComponent[] components { get; set; }
        public BackupType type { get; set; }
        public HostInfo[] controllers { get; set; }
        public HostInfo hostInfo { get; set; }
        public string passphraseHash { get; set; }
        public bool isEncrypted { get; set; }
    }
    /// <summary>
    /// DNS configuration captured with a host: forwarders, zones and delegations.
    /// </summary>
    public class DnsMetadata
    {
        public string[] forwarders { get; set; }
        public DnsZone[] zones { get; set; }
        public DnsDelegation[] delegations { get; set; }
    }
    /// <summary>
    /// All zone settings are held as text.
    /// </summary>
    public class DnsZone
    {
        public string zoneName { get; set; }
        public string distinguishedName { get; set; }
        public string directoryPartitionName { get; set; }
        public string replicationScope { get; set; }
        public string dynamicUpdate { get; set; }
        public string secureSecondaries { get; set; }
    }
    /// <summary>
    /// Unlike DnsZoneDelegation, ipAddress here is an array, so one name server can list several
    /// addresses.
    /// </summary>
    public class DnsDelegation
    {
        public string zoneName { get; set; }
        public string childZoneName { get; set; }
        public string nameServer { get; set; }
        public string[] ipAddress { get; set; }
    }
    /// <summary>
    /// fsmoRoles holds a single FsmoRole value, and serverId is the only member marked nullable.
    /// </summary>
    public class DomainControllerMetadata
    {
        public string name { get; set; }
        public string osVersion { get; set; }
        public string osName { get; set; }
        public string ipAddress { get; set; }
        public string invocationId { get; set; }
        public string siteName { get; set; }
        public string computerDistinguishedName { get; set; }
        public string forestName { get; set; }
        public string domainName { get; set; }
        public bool isGC { get; set; }
        public bool isRODC { get; set; }
        public string defaultPartition { get; set; }
        public FsmoRole fsmoRoles { get; set; }
        public string[] partitions { get; set; }
        public string serverDistinguishedName { get; set; }
        public string? serverId { get; set; }
        public string logsPath { get; set; }
        public string databasePath { get; set; }
        public string sysVolPath { get; set; }
    }
    /// <summary>
    /// Capacity figures are non-nullable longs. Backup sets can come as the backupSets array or as
    /// compressedMetadata bytes.
    /// </summary>
    public class LocalStorageInfo
    {
        public string location { get; set; }
        public long capacity { get; set; }
        public long freeSpace { get; set; }
        public long usedSpace { get; set; }
        public BackupSetMetadata[] backupSets { get; set; }
        public byte[]? compressedMetadata { get; set; }
    }
    /// <summary>
    /// A non-null failure marks the location as failed, and StorageAccessResult relies on this to
    /// decide overall failure.
    /// </summary>
    public class LocationAccessResult
    {
        public string storageId { get; set; }
        public string path { get; set; }
        public string[] resolvedPaths { get; set; }
        public ExecutionError failure { get; set; }
    }
}
