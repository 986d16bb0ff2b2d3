/*
 * Holds the string constants that name remote operations and their argument keys, grouped by
 * feature area into nested static classes with no methods and no state. A caller picks an
 * operation by walking the nesting, for example Actions.Agents.Register, and reads Name, FullName
 * and the keys under Parameters to build or match a request; nothing here checks, parses or sends
 * anything. Every FullName in the file is one of three dotted prefixes, the non-Microsoft graph
 * prefix, "microsoft.graph." or "microsoft.exo.", followed by exactly the Name beside it. Because
 * every value is const, C# copies it into each compiled caller, so callers in other assemblies
 * only see a changed string after they are rebuilt. Several classes share a Name or a FullName, so
 * the operation string alone does not always say which group a request belongs to.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Constants
{
    /// <summary>
    /// Operation names and parameter keys shared by client and server. Every value here is a wire
    /// string, so changing one changes the contract on both sides at once. Most FullName values are
    /// the namespace "cyverex.graph." followed by Name, for example "cyverex.graph.activateMailbox"
    /// for Name "activateMailbox". Where a class has only a Name, no qualified form is defined
    /// here.
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// A top-level operation with three keys. Inside its Parameters class, an unqualified Name
        /// means the key "name", which hides the outer Name; code outside writes
        /// ActivateMailbox.Name for "activateMailbox" and ActivateMailbox.Parameters.Name for
        /// "name".
        /// </summary>
        public static class ActivateMailbox
        {
            public const string Name = "activateMailbox";
            public const string FullName = "cyverex.graph.activateMailbox";

            public static class Parameters
            {
                public const string ExchangeId = "exchangeId";
                public const string Name = "name";
                public const string UserPrincipalName = "userPrincipalName";
            }
        }

        /// <summary>
        /// Shares Name "getByIds" with GetDeletedByIds and with AzureGetByIds. AzureGetByIds sits
        /// under "microsoft.graph." instead of "cyverex.graph.", so its FullName differs from this
        /// one.
        /// </summary>
        public static class ActiveDirectoryGetByIds
        {
            public const string Name = "getByIds";
            public const string FullName = "cyverex.graph.getByIds";

            public static class Parameters
            {
                public const string Ids = "ids";
                public const string PartitionIds = "partitionIds";
                public const string ShowDeleted = "showDeleted";
                /// <summary>
                /// The key "properties" is also defined by ActiveDirectoryGetLinks, Export and
                /// Undelete, each as its own constant, so renaming the string here alone would
                /// leave the others sending the old key.
                /// </summary>
                public const string Properties = "properties";
                /// <summary>
                /// Of the five keys in this getByIds form, "partitionIds", "showDeleted" and
                /// "forestId" appear nowhere else in the file.
                /// </summary>
                public const string ForestId = "forestId";
            }
        }

        /// <summary>
        /// Name "getLinks" occurs only here. Among its three keys, "linkProperty" and
        /// "useGlobalCatalog" are defined by no other class.
        /// </summary>
        public static class ActiveDirectoryGetLinks
        {
            public const string Name = "getLinks";
            public const string FullName = "cyverex.graph.getLinks";

            public static class Parameters
            {
                public const string LinkProperty = "linkProperty";
                public const string Properties = "properties";
                public const string UseGlobalCatalog = "useGlobalCatalog";
            }
        }

        /// <summary>
        /// Groups six agent task operations. Each has its own Name and a FullName that no other
        /// class in the file shares, so these strings alone identify the operation.
        /// </summary>
        public static class AgentTasks
        {
            public static class CompleteCommand
            {
                public const string Name = "completeCommand";
                public const string FullName = "cyverex.graph.completeCommand";

                public static class Parameters
                {
                    public const string Result = "result";
                }
            }

            public static class GetCommand
            {
                public const string Name = "getCommand";
                public const string FullName = "cyverex.graph.getCommand";

                public static class Parameters
                {
                    /// <summary>
                    /// GetCommand and GetCommandState each define "longPollInterval" as a separate
                    /// constant; changing one does not change the other, so both must be kept equal
                    /// by hand if they are meant to match.
                    /// </summary>
                    public const string LongPollInterval = "longPollInterval";
                }
            }

            public static class GetCommandState
            {
                public const string Name = "getCommandState";
                public const string FullName = "cyverex.graph.getCommandState";

                public static class Parameters
                {
                    public const string Id = "id";
                    /// <summary>
                    /// GetCommandState takes three keys; "except" is defined by no other class in
                    /// the file.
                    /// </summary>
                    public const string Except = "except";
                    public const string LongPollInterval = "longPollInterval";
                }
            }

            public static class ReportCommandMessage
            {
                public const string Name = "reportCommandMessage";
                public const string FullName = "cyverex.graph.reportCommandMessage";

                public static class Parameters
                {
                    /// <summary>
                    /// StartCommand, ReportCommandMessage and GetCommandState name their target
                    /// with "id", while StopAgent uses "taskId"; the two strings are not
                    /// interchangeable in a request.
                    /// </summary>
                    public const string Id = "id";
                    public const string Message = "message";
                    /// <summary>
                    /// The key "severity" is also defined, as its own constant, by
                    /// NotificationRules.AddJobRecordRule.
                    /// </summary>
                    public const string Severity = "severity";
                }
            }

            public static class StartCommand
            {
                public const string Name = "startCommand";
                public const string FullName = "cyverex.graph.startCommand";

                public static class Parameters
                {
                    public const string Id = "id";
                }
            }

            public static class StopAgent
            {
                public const string Name = "stopAgent";
                public const string FullName = "cyverex.graph.stopAgent";

                public static class Parameters
                {
                    /// <summary>
                    /// StopAgent is the only AgentTasks operation keyed by "taskId" and the only
                    /// one that also takes "reason".
                    /// </summary>
                    public const string TaskId = "taskId";
                    public const string Reason = "reason";
                }
            }
        }

        /// <summary>
        /// Holds ten host and agent operations. DeleteHost is the only one whose FullName, the
        /// shared ".delete" form, is also used by classes outside this group; every other FullName
        /// here is unique in the file.
        /// </summary>
        public static class Agents
        {
            public static class ApproveAgent
            {
                public const string Name = "approveAgent";
                public const string FullName = "cyverex.graph.approveAgent";
            }

            public static class CreateHost
            {
                /// <summary>
                /// The wire name "newManagedHost" does not match the class name CreateHost, so a
                /// request carries this string, not the class name.
                /// </summary>
                public const string Name = "newManagedHost";
                public const string FullName = "cyverex.graph.newManagedHost";

                public static class Parameters
                {
                    public const string HostNames = "hostNames";
                    public const string Account = "account";
                    public const string Password = "password";
                    /// <summary>
                    /// CreateHost defines "account" and "password" as well as "credentials"; this
                    /// file sets no rule on which of them a request should carry.
                    /// </summary>
                    public const string Credentials = "credentials";
                    public const string InstallAgent = "installAgent";
                }
            }

            public static class DeleteHost
            {
                public const string Name = "delete";
                public const string FullName = "cyverex.graph.delete";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "uninstallAgent" is the same string as Agents.Uninstall.Name, but
                    /// one is a parameter key and the other an operation name, and each constant
                    /// can be changed without the other.
                    /// </summary>
                    public const string UninstallAgent = "uninstallAgent";
                    public const string UnregisterBackups = "unregisterBackups";
                }
            }

            public static class Deploy
            {
                /// <summary>
                /// Name "deployAgent" differs from ForestRecovery.DeployRecoverySite, whose Name is
                /// "deploy"; the two operations do not collide.
                /// </summary>
                public const string Name = "deployAgent";
                public const string FullName = "cyverex.graph.deployAgent";
            }

            public static class DownloadLogs
            {
                public const string Name = "downloadLogs";
                public const string FullName = "cyverex.graph.downloadLogs";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "path" is also defined by ForestRecovery.AddLocalStorageSetting and
                    /// Logging.Collect, each separately.
                    /// </summary>
                    public const string Path = "path";
                }
            }

            public static class Register
            {
                public const string Name = "registerAgent";
                public const string FullName = "cyverex.graph.registerAgent";

                public static class Parameters
                {
                    /// <summary>
                    /// Register defines ten keys; the blank line below parts "id" and "password"
                    /// from the eight keys that follow, "hostName" through "osVersion".
                    /// </summary>
                    public const string Id = "id";
                    public const string Password = "password";

                    public const string HostName = "hostName";
                    public const string AgentName = "agentName";
                    public const string Domain = "domain";
                    public const string Forest = "forest";
                    public const string Version = "version";
                    public const string IpAddresses = "ipAddresses";
                    public const string VmInfo = "vmInfo";
                    public const string OsVersion = "osVersion";
                }
            }

            public static class RetrieveLogs
            {
                public const string Name = "retrieveLogs";
                public const string FullName = "cyverex.graph.retrieveLogs";
            }

            public static class SendCommand
            {
                public const string Name = "sendCommand";
                public const string FullName = "cyverex.graph.sendCommand";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "command" is also defined by Storage.RunDiagnostics, as its own
                    /// constant.
                    /// </summary>
                    public const string Command = "command";
                }
            }
            /// <summary>
            /// SetAgentInfo takes the single key "info", which no other class defines.
            /// </summary>
            public static class SetAgentInfo
            {
                public const string Name = "setAgentInfo";
                public const string FullName = "cyverex.graph.setAgentInfo";
                public static class Parameters
                {
                    public const string Info = "info";
                }
            }

            /// <summary>
            /// Name "uninstallAgent" has no keys here; the same string serves as a key inside
            /// DeleteHost.Parameters.
            /// </summary>
            public static class Uninstall
            {
                public const string Name = "uninstallAgent";
                public const string FullName = "cyverex.graph.uninstallAgent";
            }
        }

        /// <summary>
        /// Holds thirteen operations on alert rules and threats. Delete and DeleteReport define the
        /// same Name, FullName and two keys, so a request built from either is identical and only
        /// the C# path differs.
        /// </summary>
        public static class Alerting
        {
            public static class CreateRule
            {
                public const string Name = "createAlertRule";
                public const string FullName = "cyverex.graph.createAlertRule";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "savedQuery" is also defined by QueryAlertRule,
                    /// Reporting.CreateReport and Reporting.QueryReportJob, each as its own
                    /// constant.
                    /// </summary>
                    public const string SavedQuery = "savedQuery";
                }
            }

            public static class Delete
            {
                public const string Name = "delete";
                public const string FullName = "cyverex.graph.delete";

                public static class Parameters
                {
                    public const string DeleteAlerts = "deleteAlerts";
                    public const string DeleteQuery = "deleteQuery";
                }
            }

            public static class DeleteReport
            {
                public const string Name = "delete";
                public const string FullName = "cyverex.graph.delete";

                public static class Parameters
                {
                    public const string DeleteAlerts = "deleteAlerts";
                    public const string DeleteQuery = "deleteQuery";
                }
            }

            /// <summary>
            /// Dismiss defines no keys, while DismissAll and DismissThreat each define their own;
            /// the three Names differ, so each is a separate operation.
            /// </summary>
            public static class Dismiss
            {
                public const string Name = "dismiss";
                public const string FullName = "cyverex.graph.dismiss";
            }

            public static class DismissAll
            {
                public const string Name = "dismissAll";
                public const string FullName = "cyverex.graph.dismissAll";

                public static class Parameters
                {
                    public const string AlertTypes = "alertTypes";
                    public const string HiddenOnly = "hiddenOnly";
                    /// <summary>
                    /// DismissAll has three keys: "alertTypes", "hiddenOnly" and
                    /// "excludedAlertTypes"; how they combine is not set here.
                    /// </summary>
                    public const string ExcludedAlertTypes = "excludedAlertTypes";
                }
            }

            /// <summary>
            /// DismissThreat and ResolveThreat each take only "operation"; their Names differ, so
            /// the key alone does not tell which of the two a request is.
            /// </summary>
            public static class DismissThreat
            {
                public const string Name = "dismissThreat";
                public const string FullName = "cyverex.graph.dismissThreat";

                public static class Parameters
                {
                    public const string Operation = "operation";
                }
            }

            public static class GenerateThreatsReport
            {
                public const string Name = "generateThreatsReport";
                public const string FullName = "cyverex.graph.generateThreatsReport";
            }

            public static class QueryAlertRule
            {
                public const string Name = "queryAlertRule";
                public const string FullName = "cyverex.graph.queryAlertRule";

                public static class Parameters
                {
                    public const string SavedQuery = "savedQuery";
                }
            }

            public static class Remediate
            {
                public const string Name = "remediate";
                public const string FullName = "cyverex.graph.remediate";

                public static class Parameters
                {
                    /// <summary>
                    /// Remediate takes "resolve", "exclude" and "action"; none of these strings
                    /// appears as a key elsewhere in the file.
                    /// </summary>
                    public const string Resolve = "resolve";
                    public const string Exclude = "exclude";
                    public const string Action = "action";
                }
            }

            public static class ResolveThreat
            {
                public const string Name = "resolveThreat";
                public const string FullName = "cyverex.graph.resolveThreat";

                public static class Parameters
                {
                    public const string Operation = "operation";
                }
            }

            /// <summary>
            /// Name "resolveThreats" differs from ResolveThreat's "resolveThreat" by one trailing
            /// letter, and that letter selects a different key set: "ids" here against "operation"
            /// there.
            /// </summary>
            public static class ResolveThreats
            {
                public const string Name = "resolveThreats";
                public const string FullName = "cyverex.graph.resolveThreats";

                public static class Parameters
                {
                    public const string Ids = "ids";
                }
            }

            public static class RunRiskRule
            {
                /// <summary>
                /// The wire name "runRule" does not contain "risk", so requests carry this string
                /// rather than the class name RunRiskRule.
                /// </summary>
                public const string Name = "runRule";
                public const string FullName = "cyverex.graph.runRule";

                public static class Parameters
                {
                    public const string MaxThreatCount = "maxThreatCount";
                }
            }

            public static class TestRule
            {
                public const string Name = "testRule";
                public const string FullName = "cyverex.graph.testRule";

                public static class Parameters
                {
                    /// <summary>
                    /// TestRule takes "realTimeCheck" and "changeRecord"; neither key appears
                    /// anywhere else here.
                    /// </summary>
                    public const string RealTimeCheck = "realTimeCheck";
                    public const string ChangeRecord = "changeRecord";
                }
            }
        }

        /// <summary>
        /// Instantiate is qualified under "microsoft.graph." and takes only "displayName".
        /// </summary>
        public static class ApplicationTemplate
        {
            public static class Instantiate
            {
                public const string Name = "instantiate";
                public const string FullName = "microsoft.graph.instantiate";

                public static class Parameters
                {
                    public const string DisplayName = "displayName";
                }
            }
        }

        /// <summary>
        /// Name "assignLicense" does not contain "office". Both keys, "addLicenses" and
        /// "removeLicenses", belong to this one operation.
        /// </summary>
        public static class AssignOfficeLicense
        {
            public const string Name = "assignLicense";
            public const string FullName = "microsoft.graph.assignLicense";

            public static class Parameters
            {
                public const string AddLicenses = "addLicenses";
                public const string RemoveLicenses = "removeLicenses";
            }
        }

        public static class AzureDomains
        {
            public static class ForceDelete
            {
                public const string Name = "forceDelete";
                public const string FullName = "microsoft.graph.forceDelete";
            }

            /// <summary>
            /// This Parameters class sits beside ForceDelete rather than inside it, so callers
            /// reach the key as AzureDomains.Parameters.DisableUserAccounts. It is the only
            /// Parameters class in the file placed at group level next to an operation.
            /// </summary>
            public static class Parameters
            {
                public const string DisableUserAccounts = "disableUserAccounts";
            }
        }

        public static class AzureGetByIds
        {
            public const string Name = "getByIds";
            public const string FullName = "microsoft.graph.getByIds";

            public static class Parameters
            {
                public const string Ids = "ids";
                /// <summary>
                /// AzureGetByIds pairs "ids" with "types"; "ids" is the same string as in the other
                /// two getByIds forms, while "types" is defined only here.
                /// </summary>
                public const string Types = "types";
            }
        }

        /// <summary>
        /// Groups two add operations, the Jobs pair and Sync. The add operations use the
        /// non-Microsoft prefix, the Jobs pair uses "microsoft.graph.", and Sync has no FullName at
        /// all.
        /// </summary>
        public static class AzureSync
        {
            public static class AddAzureADConnectServer
            {
                public const string Name = "addAzureADConnectServer";
                public const string FullName = "cyverex.graph.addAzureADConnectServer";

                public static class Parameters
                {
                    /// <summary>
                    /// Together with publishedResource below, these are the only key constants in
                    /// the file with lower-case C# identifiers, so callers write Parameters.name,
                    /// Parameters.account and Parameters.password; the wire strings follow the
                    /// usual lower-camel form.
                    /// </summary>
                    public const string name = "name";
                    public const string account = "account";
                    public const string password = "password";
                }
            }

            public static class AddCloudSyncConfiguration
            {
                public const string Name = "addCloudSyncConfiguration";
                public const string FullName = "cyverex.graph.addCloudSyncConfiguration";

                public static class Parameters
                {
                    public const string publishedResource = "publishedResource";
                }
            }

            /// <summary>
            /// Jobs.Restart and Jobs.Start are "microsoft.graph." operations. Job.Start,
            /// StartAzureRecoverySite and StartForestRecovery share Name "start" but qualify it
            /// under "cyverex.graph.", so the FullName is what separates them.
            /// </summary>
            public static class Jobs
            {
                public static class Restart
                {
                    public const string Name = "restart";
                    public const string FullName = "microsoft.graph.restart";
                }

                public static class Start
                {
                    public const string Name = "start";
                    public const string FullName = "microsoft.graph.start";
                }
            }

            public static class Sync
            {
                /// <summary>
                /// Sync has only a Name, "azureDeltaSync", and no FullName or keys; the string
                /// differs from the class name.
                /// </summary>
                public const string Name = "azureDeltaSync";
            }
        }

        public static class BuildQuery
        {
            /// <summary>
            /// The wire name is "buildQueryFilter", not "buildQuery".
            /// </summary>
            public const string Name = "buildQueryFilter";
            public const string FullName = "cyverex.graph.buildQueryFilter";

            public static class Parameters
            {
                /// <summary>
                /// The key "additionalFilter" is also defined by Reporting.CreateReport, as its own
                /// constant.
                /// </summary>
                public const string AdditionalFilter = "additionalFilter";
                public const string QueryBody = "queryBody";
            }
        }

        /// <summary>
        /// Checkpoints.Reset and PerfCounters.Reset both resolve to "cyverex.graph.reset". Only the
        /// enclosing class tells them apart.
        /// </summary>
        public static class Checkpoints
        {
            public static class Reset
            {
                public const string Name = "reset";
                public const string FullName = "cyverex.graph.reset";
            }

            /// <summary>
            /// ResetAll has its own FullName ending in ".resetAll" and, like Reset, defines no
            /// keys.
            /// </summary>
            public static class ResetAll
            {
                public const string Name = "resetAll";
                public const string FullName = "cyverex.graph.resetAll";
            }
        }

        /// <summary>
        /// MailSend, TeamsSend and Reporting.Send all use FullName "cyverex.graph.send". The
        /// top-level Send class uses "microsoft.graph.send", so the namespace prefix also separates
        /// them.
        /// </summary>
        public static class Connector
        {
            public static class MailSend
            {
                public const string Name = "send";
                public const string FullName = "cyverex.graph.send";

                public static class Parameters
                {
                    /// <summary>
                    /// MailSend has five keys and TeamsSend six. They share "subject", "body" and
                    /// "attachments", while "from" and "recipients" belong only to MailSend and
                    /// "mentions", "team" and "channel" only to TeamsSend.
                    /// </summary>
                    public const string From = "from";
                    public const string Recipients = "recipients";
                    public const string Subject = "subject";
                    public const string Body = "body";
                    public const string Attachments = "attachments";
                }
            }

            public static class SetAsDefault
            {
                /// <summary>
                /// SetAsDefault defines no keys.
                /// </summary>
                public const string Name = "setAsDefault";
                public const string FullName = "cyverex.graph.setAsDefault";
            }

            public static class TeamsSend
            {
                public const string Name = "send";
                public const string FullName = "cyverex.graph.send";

                public static class Parameters
                {
                    public const string Subject = "subject";
                    public const string Body = "body";
                    public const string Attachments = "attachments";
                    public const string Mentions = "mentions";
                    public const string Team = "team";
                    public const string Channel = "channel";
                }
            }

            public static class Test
            {
                public const string Name = "test";
                public const string FullName = "cyverex.graph.test";

                public static class Parameters
                {
                    /// <summary>
                    /// Test takes "settings" and "sendMessage"; neither key is defined by any other
                    /// class.
                    /// </summary>
                    public const string Settings = "settings";
                    public const string SendMessage = "sendMessage";
                }
            }
        }

        /// <summary>
        /// Shares Name and FullName, "microsoft.graph.createUploadSession", with
        /// CreateUploadSession below. This form takes "item" and "deferCommit"; the other takes
        /// only "attachmentItem".
        /// </summary>
        public static class CreateOneDriveUploadSession
        {
            public const string Name = "createUploadSession";
            public const string FullName = "microsoft.graph.createUploadSession";

            public static class Parameters
            {
                public const string Item = "item";
                public const string DeferCommit = "deferCommit";
            }
        }

        public static class CreateRestorePlan
        {
            /// <summary>
            /// CreateRestorePlan has only a Name and a single "options" key.
            /// </summary>
            public const string Name = "createRestorePlan";

            public static class Parameters
            {
                public const string Options = "options";
            }
        }

        public static class CreateUploadSession
        {
            public const string Name = "createUploadSession";
            public const string FullName = "microsoft.graph.createUploadSession";

            public static class Parameters
            {
                public const string AttachmentItem = "attachmentItem";
            }
        }

        /// <summary>
        /// Mixes three forms: CheckConsent is a bare string on the class itself, Check and
        /// GrantAccess carry a FullName, and Grant, PollDeviceCode and RequestDeviceCode carry only
        /// a Name.
        /// </summary>
        public static class Credential
        {
            /// <summary>
            /// Read as Credential.CheckConsent directly, not through a Name field; no qualified
            /// form or keys go with it here.
            /// </summary>
            public const string CheckConsent = "checkConsent";

            public static class Check
            {
                public const string Name = "check";
                public const string FullName = "cyverex.graph.check";
            }

            /// <summary>
            /// Credential.Grant has only a Name, but ForestRecovery.Grant and ManagedTenants.Grant
            /// qualify the same Name as "cyverex.graph.grant".
            /// </summary>
            public static class Grant
            {
                public const string Name = "grant";

                public static class Parameters
                {
                    public const string AppUrl = "appUrl";
                }
            }

            public static class GrantAccess
            {
                public const string Name = "grantAccess";
                public const string FullName = "cyverex.graph.grantAccess";
            }

            /// <summary>
            /// Credential.PollDeviceCode has only a Name and two keys.
            /// ManagedTenants.PollDeviceCode uses the same Name, adds a FullName and defines five
            /// keys, including the same "deviceCode" and "scope".
            /// </summary>
            public static class PollDeviceCode
            {
                public const string Name = "pollDeviceCode";

                public static class Parameters
                {
                    public const string DeviceCode = "deviceCode";
                    public const string Scope = "scope";
                }
            }

            /// <summary>
            /// Credential.RequestDeviceCode has only a Name and no keys, while the ManagedTenants
            /// operation of the same Name also has a FullName and three keys.
            /// </summary>
            public static class RequestDeviceCode
            {
                public const string Name = "requestDeviceCode";
            }
        }

        /// <summary>
        /// UpdateCounters is the only operation in this group and defines no keys.
        /// </summary>
        public static class DataAggregation
        {
            public static class UpdateCounters
            {
                public const string Name = "updateCounters";
                public const string FullName = "cyverex.graph.updateCounters";
            }
        }

        public static class Entities
        {
            /// <summary>
            /// Copy's Parameters class declares a Name that is the key "name". Inside Parameters it
            /// hides the outer "copy" Name, so a qualified path decides which string is read.
            /// </summary>
            public static class Copy
            {
                public const string Name = "copy";
                public const string FullName = "cyverex.graph.copy";

                public static class Parameters
                {
                    public const string Name = "name";
                }
            }

            /// <summary>
            /// The wire name is "generateName", not the class name UniqueName; its single key is
            /// "originalName".
            /// </summary>
            public static class UniqueName
            {
                public const string Name = "generateName";
                public const string FullName = "cyverex.graph.generateName";

                public static class Parameters
                {
                    public const string OriginalName = "originalName";
                }
            }
        }

        public static class EnumeratePartitions
        {
            public const string Name = "enumeratePartitions";
            public const string FullName = "cyverex.graph.enumeratePartitions";

            public static class Parameters
            {
                public const string DomainName = "domainName";
                /// <summary>
                /// The key "user" is also defined by several Storage operations, each separately;
                /// "domainName" appears only here.
                /// </summary>
                public const string User = "user";
                public const string Password = "password";
            }
        }

        /// <summary>
        /// EventLog.Disable and Enable share Names and FullNames with the Logging and MessageLog
        /// classes of the same names. Only Logging's versions define keys.
        /// </summary>
        public static class EventLog
        {
            public static class Disable
            {
                public const string Name = "disableLogging";
                public const string FullName = "cyverex.graph.disableLogging";
            }

            public static class Enable
            {
                public const string Name = "enableLogging";
                public const string FullName = "cyverex.graph.enableLogging";
            }
        }

        /// <summary>
        /// Invoking a command is the only operation in the file qualified under "microsoft.exo.",
        /// and its single key is "cmdletInput".
        /// </summary>
        public static class Exo
        {
            public static class InvokeCommand
            {
                public const string Name = "invokeCommand";
                public const string FullName = "microsoft.exo.invokeCommand";

                public static class Parameters
                {
                    public const string CmdletInput = "cmdletInput";
                }
            }
        }

        public static class Export
        {
            public const string Name = "export";
            public const string FullName = "cyverex.graph.export";

            public static class Parameters
            {
                public const string Format = "format";
                public const string Filter = "filter";
                public const string Properties = "properties";
                /// <summary>
                /// Export takes five keys; "orderBy" and "orderDirection" are defined nowhere else
                /// in the file.
                /// </summary>
                public const string OrderBy = "orderBy";
                public const string OrderDirection = "orderDirection";
            }
        }

        /// <summary>
        /// The largest group, with thirty-one operation classes. Several of them share a FullName
        /// with another class, so code that reads only the FullName must also look at the keys or
        /// the enclosing class to separate them.
        /// </summary>
        public static class ForestRecovery
        {
            /// <summary>
            /// Shares its ".createFromBackup" FullName with AddForestRecoverySettingFromBackup.
            /// This class takes "controllers"; the other takes "backups" and "populationMethod".
            /// </summary>
            public static class AddControllerRestoreSettingFromBackup
            {
                public const string Name = "createFromBackup";
                public const string FullName = "cyverex.graph.createFromBackup";

                public static class Parameters
                {
                    public const string Controllers = "controllers";
                }
            }

            /// <summary>
            /// Shares its ".createFromDirectory" FullName with
            /// AddForestRecoverySettingFromDirectory. Both take "controllers", but only the forest
            /// form adds "method".
            /// </summary>
            public static class AddControllerRestoreSettingFromDirectory
            {
                public const string Name = "createFromDirectory";
                public const string FullName = "cyverex.graph.createFromDirectory";

                public static class Parameters
                {
                    public const string Controllers = "controllers";
                }
            }

            public static class AddControllerSetting
            {
                /// <summary>
                /// The Name is the bare verb "create".
                /// </summary>
                public const string Name = "create";
                public const string FullName = "cyverex.graph.create";

                public static class Parameters
                {
                    public const string Controllers = "controllers";
                }
            }

            public static class AddForestRecoverySettingFromBackup
            {
                public const string Name = "createFromBackup";
                public const string FullName = "cyverex.graph.createFromBackup";

                public static class Parameters
                {
                    public const string Backups = "backups";
                    public const string PopulationMethod = "populationMethod";
                }
            }

            public static class AddForestRecoverySettingFromDirectory
            {
                public const string Name = "createFromDirectory";
                public const string FullName = "cyverex.graph.createFromDirectory";

                public static class Parameters
                {
                    public const string Controllers = "controllers";
                    public const string Method = "method";
                }
            }

            public static class AddLocalStorageSetting
            {
                /// <summary>
                /// AddLocalStorageSetting takes "path" under Name "createLocalSettings";
                /// AddNetworkStorageSetting takes "storages" under "createNetworkSettings".
                /// </summary>
                public const string Name = "createLocalSettings";
                public const string FullName = "cyverex.graph.createLocalSettings";

                public static class Parameters
                {
                    public const string Path = "path";
                }
            }

            public static class AddNetworkStorageSetting
            {
                public const string Name = "createNetworkSettings";
                public const string FullName = "cyverex.graph.createNetworkSettings";

                public static class Parameters
                {
                    public const string Storages = "storages";
                }
            }

            public static class AlternateRestore
            {
                public const string Name = "alternateControllerRestore";
                public const string FullName = "cyverex.graph.alternateControllerRestore";

                public static class Parameters
                {
                    /// <summary>
                    /// AlternateRestore names its target-host keys "targetHostName",
                    /// "targetHostAccount" and "targetHostPassword". SetRecoverySettings uses
                    /// "targetHostUserName" and "targetHostUserPassword", so the two operations do
                    /// not accept each other's strings.
                    /// </summary>
                    public const string TargetHostName = "targetHostName";
                    public const string TargetHostAccount = "targetHostAccount";
                    public const string TargetHostPassword = "targetHostPassword";
                    /// <summary>
                    /// Written all in lower case, "dsrmPassword". SetRecoverySettings defines
                    /// "dSRMPassword"; the strings differ in case, so under case-sensitive matching
                    /// one cannot stand in for the other.
                    /// </summary>
                    public const string DsrmPassword = "dsrmPassword";
                    public const string DatabasePath = "databasePath";
                    public const string LogPath = "logPath";
                    public const string SysVolPath = "sysVolPath";
                    public const string InstallDns = "installDns";
                }
            }

            public static class ChangeRecoveryMethod
            {
                public const string Name = "changeRecoveryMethod";
                public const string FullName = "cyverex.graph.changeRecoveryMethod";

                public static class Parameters
                {
                    public const string Method = "method";
                }
            }

            /// <summary>
            /// Each Create…Plan class in this group has a Name ending in "Job" rather than "Plan":
            /// "createJob", "createControllersJob", "createCustomForestJob", "createForestJob" and
            /// "createStandbyForestJob".
            /// </summary>
            public static class CreateBackupPlan
            {
                public const string Name = "createJob";
                public const string FullName = "cyverex.graph.createJob";

                public static class Parameters
                {
                    public const string Domains = "domains";
                    /// <summary>
                    /// The key "storages" is also defined by AddNetworkStorageSetting, each
                    /// separately.
                    /// </summary>
                    public const string Storages = "storages";
                }
            }

            public static class CreateControllersRecoveryPlan
            {
                public const string Name = "createControllersJob";
                public const string FullName = "cyverex.graph.createControllersJob";

                public static class Parameters
                {
                    public const string Controllers = "controllers";
                    public const string Backup = "backup";
                }
            }

            public static class CreateCustomForestRecoveryPlan
            {
                public const string Name = "createCustomForestJob";
                public const string FullName = "cyverex.graph.createCustomForestJob";

                public static class Parameters
                {
                    /// <summary>
                    /// CreateCustomForestRecoveryPlan uses the same two keys as
                    /// AddForestRecoverySettingFromBackup, "backups" and "populationMethod", under
                    /// a different Name.
                    /// </summary>
                    public const string Backups = "backups";
                    public const string PopulationMethod = "populationMethod";
                }
            }

            public static class CreateForestRecoveryPlan
            {
                public const string Name = "createForestJob";
                public const string FullName = "cyverex.graph.createForestJob";

                public static class Parameters
                {
                    public const string Forest = "forest";
                    /// <summary>
                    /// The C# name OnePerDomain maps to the longer wire key
                    /// "oneControllerPerDomain"; CreateStandbyForestRecoveryPlan defines the same
                    /// pair.
                    /// </summary>
                    public const string OnePerDomain = "oneControllerPerDomain";
                    public const string PointInTime = "pointInTime";
                }
            }

            public static class CreateSiteStorage
            {
                public const string Name = "createSiteStorage";
                public const string FullName = "cyverex.graph.createSiteStorage";

                public static class Parameters
                {
                    public const string Name = "name";
                }
            }

            public static class CreateStandbyForestRecoveryPlan
            {
                public const string Name = "createStandbyForestJob";
                public const string FullName = "cyverex.graph.createStandbyForestJob";

                public static class Parameters
                {
                    public const string Forest = "forest";
                    public const string OnePerDomain = "oneControllerPerDomain";
                    /// <summary>
                    /// Where CreateForestRecoveryPlan takes "pointInTime", the standby form takes
                    /// "subscription"; both share "forest" and "oneControllerPerDomain".
                    /// </summary>
                    public const string Subscription = "subscription";
                }
            }

            public static class DeleteAzureRecoverySite
            {
                public const string Name = "delete";
                public const string FullName = "cyverex.graph.delete";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "deleteResources" appears only in this delete form.
                    /// </summary>
                    public const string DeleteResources = "deleteResources";
                }
            }

            /// <summary>
            /// The AWS and Azure deploy classes define the same nine keys with identical strings,
            /// including "resourceGroup" and "subscription". Only Name and FullName,
            /// "deployAwsSite" against "deployAzureSite", tell them apart.
            /// </summary>
            public static class DeployAwsRecoverySiteForRecoveryJob
            {
                public const string Name = "deployAwsSite";
                public const string FullName = "cyverex.graph.deployAwsSite";

                public static class Parameters
                {
                    public const string Subscription = "subscription";
                    public const string Region = "region";
                    public const string ResourceGroup = "resourceGroup";
                    public const string VMSize = "vmSize";
                    public const string VNetAddresses = "vnetAddresses";
                    public const string AdminUserName = "adminUserName";
                    public const string AdminPassword = "adminPassword";
                    public const string SiteAccessType = "siteAccessType";
                    public const string ActionOnFailure = "actionOnFailure";
                }
            }

            public static class DeployAzureRecoverySiteForRecoveryJob
            {
                public const string Name = "deployAzureSite";
                public const string FullName = "cyverex.graph.deployAzureSite";

                public static class Parameters
                {
                    public const string Subscription = "subscription";
                    public const string Region = "region";
                    public const string ResourceGroup = "resourceGroup";
                    public const string VMSize = "vmSize";
                    public const string VNetAddresses = "vnetAddresses";
                    public const string AdminUserName = "adminUserName";
                    public const string AdminPassword = "adminPassword";
                    public const string SiteAccessType = "siteAccessType";
                    public const string ActionOnFailure = "actionOnFailure";
                }
            }

            public static class DeployRecoverySite
            {
                /// <summary>
                /// DeployRecoverySite has the bare Name "deploy" and no keys, unlike the two
                /// provider-specific deploy operations above.
                /// </summary>
                public const string Name = "deploy";
                public const string FullName = "cyverex.graph.deploy";
            }

            public static class ExportBackupPassword
            {
                public const string Name = "exportBackupPassword";
                public const string FullName = "cyverex.graph.exportBackupPassword";

                public static class Parameters
                {
                    /// <summary>
                    /// ExportBackupPassword takes "file" and "mail"; the key "file" is also defined
                    /// by Schema.ExportAnnotation.
                    /// </summary>
                    public const string File = "file";
                    public const string Mail = "mail";
                }
            }

            public static class GetAwsAccount
            {
                /// <summary>
                /// The wire name is "getAccount"; it names no provider, unlike the class name.
                /// </summary>
                public const string Name = "getAccount";
                public const string FullName = "cyverex.graph.getAccount";

                public static class Parameters
                {
                    public const string Secret = "secret";
                    public const string AccessKey = "accessKey";
                }
            }

            public static class GetAzureSubscriptions
            {
                public const string Name = "getSubscriptions";
                public const string FullName = "cyverex.graph.getSubscriptions";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "refreshToken" is also defined by ManagedTenants.Check, each as its
                    /// own constant.
                    /// </summary>
                    public const string RefreshToken = "refreshToken";
                    public const string Tenant = "tenant";
                    public const string Username = "username";
                }
            }

            public static class Grant
            {
                public const string Name = "grant";
                public const string FullName = "cyverex.graph.grant";

                public static class Parameters
                {
                    /// <summary>
                    /// ForestRecovery.Grant takes "accountName" and "appUrl"; ManagedTenants.Grant
                    /// adds "password" under the same FullName.
                    /// </summary>
                    public const string AccountName = "accountName";
                    public const string AppUrl = "appUrl";
                }
            }

            public static class ReDeployAzureRecoverySiteForRecoveryJob
            {
                /// <summary>
                /// Name "redeployAzureSite" has a lower-case "d", unlike the class name
                /// ReDeployAzureRecoverySiteForRecoveryJob; no keys are defined.
                /// </summary>
                public const string Name = "redeployAzureSite";
                public const string FullName = "cyverex.graph.redeployAzureSite";
            }

            /// <summary>
            /// RunControllerBackup, RunControllerRestore and Job.Run all resolve to
            /// "cyverex.graph.run". Only Job.Run defines a "waitForStart" key.
            /// </summary>
            public static class RunControllerBackup
            {
                public const string Name = "run";
                public const string FullName = "cyverex.graph.run";
            }

            public static class RunControllerRestore
            {
                public const string Name = "run";
                public const string FullName = "cyverex.graph.run";
            }

            /// <summary>
            /// SetRecoverySettings defines six keys, two of them with unusual casing on the wire.
            /// </summary>
            public static class SetRecoverySettings
            {
                public const string Name = "setRecoverySettings";
                public const string FullName = "cyverex.graph.setRecoverySettings";

                public static class Parameters
                {
                    public const string Method = "method";
                    public const string TargetHostUserName = "targetHostUserName";
                    public const string TargetHostUserPassword = "targetHostUserPassword";
                    public const string DSRMPassword = "dSRMPassword";
                    public const string DnsServerInstallation = "dnsServerInstallation";
                    /// <summary>
                    /// The wire key is "dNSClientServerAddress", starting lower-case "d" followed
                    /// by upper-case "NS"; only this exact string matches under case-sensitive
                    /// comparison.
                    /// </summary>
                    public const string DNSClientServerAddress = "dNSClientServerAddress";
                }
            }

            public static class ShutdownRecoverySite
            {
                public const string Name = "shutdown";
                public const string FullName = "cyverex.graph.shutdown";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "wait" is also defined by Storage.RunDiagnostics, as its own
                    /// constant.
                    /// </summary>
                    public const string Wait = "wait";
                }
            }

            public static class SingleHostBackupJob
            {
                public const string Name = "createHostBackupJob";
                public const string FullName = "cyverex.graph.createHostBackupJob";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "run" is the same string as the Name of Job.Run and the run
                    /// operations above; here it is a parameter key, not an operation.
                    /// </summary>
                    public const string Run = "run";
                }
            }

            /// <summary>
            /// StartAzureRecoverySite defines no keys, while StartForestRecovery below takes
            /// "skipVerification" under the same FullName.
            /// </summary>
            public static class StartAzureRecoverySite
            {
                public const string Name = "start";
                public const string FullName = "cyverex.graph.start";
            }

            public static class StartForestRecovery
            {
                public const string Name = "start";
                public const string FullName = "cyverex.graph.start";

                public static class Parameters
                {
                    public const string SkipVerification = "skipVerification";
                }
            }
        }

        /// <summary>
        /// A third "cyverex.graph.getByIds" definition. It takes "ids" and "objectType" rather than
        /// the ActiveDirectoryGetByIds keys.
        /// </summary>
        public static class GetDeletedByIds
        {
            public const string Name = "getByIds";
            public const string FullName = "cyverex.graph.getByIds";

            public static class Parameters
            {
                public const string Ids = "ids";
                public const string ObjectType = "objectType";
            }
        }

        /// <summary>
        /// Job.CustomRun, Job.Run and Job.Verify each define "waitForStart" as a separate constant;
        /// Job.Start and Job.Stop define no keys.
        /// </summary>
        public static class Job
        {
            /// <summary>
            /// CustomRun defines ten keys, the most of any class in the Job group.
            /// </summary>
            public static class CustomRun
            {
                public const string Name = "customRun";
                public const string FullName = "cyverex.graph.customRun";

                public static class Parameters
                {
                    public const string ExecutionPath = "executionPath";
                    public const string InstanceId = "instanceId";
                    public const string InstanceName = "instanceName";
                    /// <summary>
                    /// The C# name is Params but the wire key is "parameters"; search for the
                    /// string, not the identifier, when tracing requests.
                    /// </summary>
                    public const string Params = "parameters";
                    public const string LinkedObjects = "linkedObjects";
                    public const string WaitForStart = "waitForStart";
                    /// <summary>
                    /// The key "verification" differs from the Name of Job.Verify, which is
                    /// "verify".
                    /// </summary>
                    public const string Verification = "verification";
                    public const string TargetObject = "targetObject";
                    public const string SkipChecks = "skipChecks";
                    public const string SystemMode = "systemMode";
                }
            }

            public static class Run
            {
                public const string Name = "run";
                public const string FullName = "cyverex.graph.run";

                public static class Parameters
                {
                    public const string WaitForStart = "waitForStart";
                }
            }

            public static class Start
            {
                public const string Name = "start";
                public const string FullName = "cyverex.graph.start";
            }

            public static class Stop
            {
                public const string Name = "stop";
                public const string FullName = "cyverex.graph.stop";
            }

            public static class Verify
            {
                public const string Name = "verify";
                public const string FullName = "cyverex.graph.verify";

                public static class Parameters
                {
                    public const string WaitForStart = "waitForStart";
                }
            }
        }

        /// <summary>
        /// LeadUpdate has only a Name, "updateLead", with no keys.
        /// </summary>
        public static class LeadUpdate
        {
            public const string Name = "updateLead";
        }

        /// <summary>
        /// Eight License classes sit at the top level. LicenseActivate, LicenseActivationLink,
        /// LicenseImport, LicensePromoteTrial and LicenseRenew carry a FullName; LicenseCheckEmail,
        /// LicenseStartFreeware and LicenseStartTrial carry only a Name.
        /// </summary>
        public static class LicenseActivate
        {
            public const string Name = "activate";
            public const string FullName = "cyverex.graph.activate";

            public static class Parameters
            {
                public const string Code = "code";
            }
        }

        public static class LicenseActivationLink
        {
            public const string Name = "getActivationLink";
            public const string FullName = "cyverex.graph.getActivationLink";
        }

        public static class LicenseCheckEmail
        {
            public const string Name = "checkEmail";

            public static class Parameters
            {
                public const string Email = "email";
            }
        }

        public static class LicenseImport
        {
            public const string Name = "import";
            public const string FullName = "cyverex.graph.import";

            public static class Parameters
            {
                public const string LicenseData = "licenseData";
            }
        }

        public static class LicensePromoteTrial
        {
            public const string Name = "promoteTrial";
            public const string FullName = "cyverex.graph.promoteTrial";
        }

        public static class LicenseRenew
        {
            /// <summary>
            /// The wire name is "getRenewLink", not the class name LicenseRenew.
            /// </summary>
            public const string Name = "getRenewLink";
            public const string FullName = "cyverex.graph.getRenewLink";
        }

        public static class LicenseStartFreeware
        {
            public const string Name = "startFreeware";

            public static class Parameters
            {
                /// <summary>
                /// LicenseStartFreeware and LicenseStartTrial define the same two keys, "email" and
                /// "company"; only their Names differ.
                /// </summary>
                public const string Email = "email";
                public const string Company = "company";
            }
        }

        public static class LicenseStartTrial
        {
            public const string Name = "startTrial";

            public static class Parameters
            {
                public const string Email = "email";
                public const string Company = "company";
            }
        }

        /// <summary>
        /// Holds five logging operations. Disable and Enable share their Names and FullNames with
        /// EventLog and MessageLog, but only these versions define keys.
        /// </summary>
        public static class Logging
        {
            public static class Clear
            {
                public const string Name = "clearLogs";
                public const string FullName = "cyverex.graph.clearLogs";
            }

            public static class Collect
            {
                public const string Name = "collectLogs";
                public const string FullName = "cyverex.graph.collectLogs";

                public static class Parameters
                {
                    public const string Path = "path";
                    /// <summary>
                    /// Collect takes "path" and "clear"; "clear" is a key here, separate from the
                    /// Clear operation's Name "clearLogs".
                    /// </summary>
                    public const string Clear = "clear";
                }
            }

            public static class Disable
            {
                public const string Name = "disableLogging";
                public const string FullName = "cyverex.graph.disableLogging";

                public static class Parameters
                {
                    /// <summary>
                    /// This key embeds a name; it is sent exactly as "sendToDaltator".
                    /// </summary>
                    public const string SendToDaltator = "sendToDaltator";
                    /// <summary>
                    /// "supportTicketId" and "comments" are also defined by Logging.Send, each as a
                    /// separate constant.
                    /// </summary>
                    public const string SupportTicketId = "supportTicketId";
                    public const string Comments = "comments";
                }
            }

            public static class Enable
            {
                public const string Name = "enableLogging";
                public const string FullName = "cyverex.graph.enableLogging";

                public static class Parameters
                {
                    public const string Level = "level";
                    /// <summary>
                    /// Enable takes "level" and "clearPreviousLogs".
                    /// </summary>
                    public const string ClearPreviousLogs = "clearPreviousLogs";
                }
            }

            public static class Send
            {
                /// <summary>
                /// Name "sendLogs" does not collide with the ".send" FullNames in Connector and
                /// Reporting.
                /// </summary>
                public const string Name = "sendLogs";
                public const string FullName = "cyverex.graph.sendLogs";

                public static class Parameters
                {
                    public const string Address = "address";
                    public const string SupportTicketId = "supportTicketId";
                    public const string Comments = "comments";
                }
            }
        }

        public static class LoginUser
        {
            public const string Name = "loginUser";
            public const string FullName = "cyverex.graph.loginUser";

            public static class Parameters
            {
                /// <summary>
                /// LoginUser takes only "password".
                /// </summary>
                public const string Password = "password";
            }
        }

        public static class LookupSid
        {
            public const string Name = "lookupSid";
            public const string FullName = "cyverex.graph.lookupSid";

            public static class Parameters
            {
                public const string ObjectSid = "objectSid";
                public const string LookupDeleted = "lookupDeleted";
                /// <summary>
                /// LookupSid takes three keys; "lookupDeleted" and "lookupPartialReplica" are
                /// defined nowhere else here.
                /// </summary>
                public const string LookupPartialReplica = "lookupPartialReplica";
            }
        }

        /// <summary>
        /// Both operations use the "microsoft.graph." prefix and define no keys.
        /// </summary>
        public static class MFA
        {
            public static class DisableSmsSignIn
            {
                public const string Name = "disableSmsSignIn";
                public const string FullName = "microsoft.graph.disableSmsSignIn";
            }
            public static class EnableSmsSignIn
            {
                public const string Name = "enableSmsSignIn";
                public const string FullName = "microsoft.graph.enableSmsSignIn";
            }
        }

        /// <summary>
        /// ManagedTenants.Check shares FullName "cyverex.graph.check" with Credential.Check.
        /// Credential.Check defines no keys here.
        /// </summary>
        public static class ManagedTenants
        {
            public static class Check
            {
                public const string Name = "check";
                public const string FullName = "cyverex.graph.check";

                public static class Parameters
                {
                    public const string ServiceType = "serviceType";
                    public const string AccountName = "accountName";
                    public const string Password = "password";
                    /// <summary>
                    /// ManagedTenants.Check takes four keys; "refreshToken" is also defined by
                    /// ForestRecovery.GetAzureSubscriptions.
                    /// </summary>
                    public const string RefreshToken = "refreshToken";
                }
            }

            public static class ExchangeAuthCode
            {
                public const string Name = "exchangeAuthCode";
                public const string FullName = "cyverex.graph.exchangeAuthCode";

                public static class Parameters
                {
                    /// <summary>
                    /// "serviceType" and "accountName" recur across Check, ExchangeAuthCode and
                    /// RequestDeviceCode; "authorizationCode" appears only here.
                    /// </summary>
                    public const string ServiceType = "serviceType";
                    public const string AccountName = "accountName";
                    public const string AuthorizationCode = "authorizationCode";
                }
            }

            public static class Grant
            {
                public const string Name = "grant";
                public const string FullName = "cyverex.graph.grant";

                public static class Parameters
                {
                    public const string AccountName = "accountName";
                    public const string AppUrl = "appUrl";
                    public const string Password = "password";
                }
            }

            public static class PollDeviceCode
            {
                public const string Name = "pollDeviceCode";
                public const string FullName = "cyverex.graph.pollDeviceCode";

                public static class Parameters
                {
                    public const string AccountName = "accountName";
                    public const string TenantId = "tenantId";
                    public const string DeviceCode = "deviceCode";
                    /// <summary>
                    /// "clientId" appears only in this PollDeviceCode form; "tenantId" is shared
                    /// with RequestDeviceCode below.
                    /// </summary>
                    public const string ClientId = "clientId";
                    public const string Scope = "scope";
                }
            }

            public static class RequestDeviceCode
            {
                public const string Name = "requestDeviceCode";
                public const string FullName = "cyverex.graph.requestDeviceCode";

                public static class Parameters
                {
                    public const string ServiceType = "serviceType";
                    public const string AccountName = "accountName";
                    public const string TenantId = "tenantId";
                }
            }
        }

        /// <summary>
        /// MessageLog.Disable and Enable define no keys here.
        /// </summary>
        public static class MessageLog
        {
            public static class Disable
            {
                public const string Name = "disableLogging";
                public const string FullName = "cyverex.graph.disableLogging";
            }

            public static class Enable
            {
                public const string Name = "enableLogging";
                public const string FullName = "cyverex.graph.enableLogging";
            }
        }

        public static class Networking
        {
            public static class GenerateCertificate
            {
                public const string Name = "generateCertificate";
                public const string FullName = "cyverex.graph.generateCertificate";

                public static class Parameters
                {
                    public const string Subject = "subject";
                    public const string FriendlyName = "friendlyName";
                    public const string Bind = "bind";
                    /// <summary>
                    /// The C# name Restart maps to the key "restartService", the same string as
                    /// Service.Restart.Name; here it is a parameter key, not an operation.
                    /// </summary>
                    public const string Restart = "restartService";
                }
            }
        }

        public static class NotificationRules
        {
            public static class AddChannels
            {
                public const string Name = "addNotificationChannels";
                public const string FullName = "cyverex.graph.addNotificationChannels";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "channels" is also defined by AddJobRecordRule, as its own constant.
                    /// </summary>
                    public const string Channels = "channels";
                }
            }

            public static class AddJobRecordRule
            {
                /// <summary>
                /// The wire name is "addRecordNotificationRule", not the class name
                /// AddJobRecordRule.
                /// </summary>
                public const string Name = "addRecordNotificationRule";
                public const string FullName = "cyverex.graph.addRecordNotificationRule";

                public static class Parameters
                {
                    public const string ExecutionResult = "executionResult";
                    public const string Severity = "severity";
                    public const string Subject = "subject";
                    public const string Body = "body";
                    public const string CreateAlert = "createAlert";
                    public const string Channels = "channels";
                }
            }
        }

        public static class PerfCounters
        {
            public static class Reset
            {
                public const string Name = "reset";
                public const string FullName = "cyverex.graph.reset";
            }
        }

        public static class PowerShellSettings
        {
            /// <summary>
            /// Name "resetDefault" keeps this reset apart from the ".reset" FullName shared by
            /// Checkpoints and PerfCounters.
            /// </summary>
            public static class Reset
            {
                public const string Name = "resetDefault";
                public const string FullName = "cyverex.graph.resetDefault";
            }
        }

        /// <summary>
        /// Holds four update operations; only ScheduleUpdate defines a key, "time".
        /// </summary>
        public static class ProductUpdate
        {
            public static class Check
            {
                public const string Name = "checkUpdate";
                public const string FullName = "cyverex.graph.checkUpdate";
            }

            public static class ScheduleUpdate
            {
                public const string Name = "scheduleUpdate";
                public const string FullName = "cyverex.graph.scheduleUpdate";

                public static class Parameters
                {
                    public const string Time = "time";
                }
            }

            public static class SkipUpdate
            {
                public const string Name = "skipUpdate";
                public const string FullName = "cyverex.graph.skipUpdate";
            }

            public static class UpdateNow
            {
                public const string Name = "updateNow";
                public const string FullName = "cyverex.graph.updateNow";
            }
        }

        /// <summary>
        /// Rebuild has a FullName and Rediscover below has only a Name; neither defines keys.
        /// </summary>
        public static class Rebuild
        {
            public const string Name = "rebuild";
            public const string FullName = "cyverex.graph.rebuild";
        }

        public static class Rediscover
        {
            public const string Name = "rediscover";
        }

        /// <summary>
        /// Replicate and StorageMgmgt.ReplicateBackup share FullName "cyverex.graph.replicate".
        /// This one takes "targetDCs"; the other takes "targetStorage".
        /// </summary>
        public static class Replicate
        {
            public const string Name = "replicate";
            public const string FullName = "cyverex.graph.replicate";

            public static class Parameters
            {
                public const string TargetDCs = "targetDCs";
            }
        }

        /// <summary>
        /// Holds four report operations. Delete and Send share FullNames with classes in other
        /// groups, so their keys are what set them apart.
        /// </summary>
        public static class Reporting
        {
            public static class CreateReport
            {
                public const string Name = "createReport";
                public const string FullName = "cyverex.graph.createReport";

                public static class Parameters
                {
                    public const string SavedQuery = "savedQuery";
                    /// <summary>
                    /// The key "additionalFilter" is also defined by BuildQuery, each as its own
                    /// constant.
                    /// </summary>
                    public const string AdditionalFilter = "additionalFilter";
                }
            }

            /// <summary>
            /// Reporting.Delete takes "deleteReportFiles" where Alerting.Delete takes
            /// "deleteAlerts". Both share "deleteQuery" and FullName "cyverex.graph.delete".
            /// </summary>
            public static class Delete
            {
                public const string Name = "delete";
                public const string FullName = "cyverex.graph.delete";

                public static class Parameters
                {
                    public const string DeleteReportFiles = "deleteReportFiles";
                    public const string DeleteQuery = "deleteQuery";
                }
            }

            public static class QueryReportJob
            {
                public const string Name = "queryReportJob";
                public const string FullName = "cyverex.graph.queryReportJob";

                public static class Parameters
                {
                    public const string SavedQuery = "savedQuery";
                }
            }

            public static class Send
            {
                public const string Name = "send";
                public const string FullName = "cyverex.graph.send";

                public static class Parameters
                {
                    /// <summary>
                    /// Reporting.Send uses the singular "recipient", while Connector.MailSend uses
                    /// "recipients"; the strings differ, so neither matches the other.
                    /// </summary>
                    public const string Recipient = "recipient";
                    public const string Subject = "subject";
                    public const string Body = "body";
                    /// <summary>
                    /// Reporting.Send takes "attachmentOption" rather than the "attachments" key
                    /// used by the Connector send forms.
                    /// </summary>
                    public const string AttachmentOption = "attachmentOption";
                }
            }
        }

        /// <summary>
        /// Restore and Rollback define the same two keys; Restore has a FullName and Rollback has
        /// only a Name.
        /// </summary>
        public static class Restore
        {
            public const string Name = "restore";
            public const string FullName = "cyverex.graph.restore";

            public static class Parameters
            {
                public const string ForceRunAzureSync = "forceRunAzureSync";
                public const string RestoreDeletedChildren = "restoreDeletedChildren";
            }
        }

        public static class RiskAssessment
        {
            /// <summary>
            /// Update is the only operation in this group and defines no keys.
            /// </summary>
            public static class Update
            {
                public const string Name = "updateRiskAssessment";
                public const string FullName = "cyverex.graph.updateRiskAssessment";
            }
        }

        public static class Rollback
        {
            public const string Name = "rollback";

            public static class Parameters
            {
                public const string ForceRunAzureSync = "forceRunAzureSync";
                public const string RestoreDeletedChildren = "restoreDeletedChildren";
            }
        }

        public static class RunCrawler
        {
            /// <summary>
            /// Unlike the other Names here, this one begins with an upper-case letter,
            /// "RunCrawler"; a case-sensitive lookup must use this exact form.
            /// </summary>
            public const string Name = "RunCrawler";

            public static class Parameters
            {
                public const string Entities = "entities";
            }
        }

        /// <summary>
        /// Holds five annotation operations; only GetInstanceAnnotations has a FullName.
        /// </summary>
        public static class Schema
        {
            public static class CreateAnnotation
            {
                public const string Name = "createAnnotation";

                public static class Parameters
                {
                    public const string Source = "source";
                    public const string Priority = "priority";
                    /// <summary>
                    /// CreateAnnotation takes "source", "priority" and "type".
                    /// </summary>
                    public const string Type = "type";
                }
            }

            public static class ExportAnnotation
            {
                public const string Name = "exportAnnotation";

                public static class Parameters
                {
                    public const string File = "file";
                }
            }

            public static class GetInstanceAnnotations
            {
                public const string Name = "getInstanceAnnotations";
                public const string FullName = "cyverex.graph.getInstanceAnnotations";

                public static class Parameters
                {
                    /// <summary>
                    /// GetInstanceAnnotations takes "terms" and "entity"; "entities" in RunCrawler
                    /// is a different key.
                    /// </summary>
                    public const string Terms = "terms";
                    public const string Entity = "entity";
                }
            }

            public static class LoadAnnotations
            {
                public const string Name = "loadAnnotations";
            }

            public static class MergeAnnotation
            {
                public const string Name = "mergeAnnotation";
            }
        }

        public static class Send
        {
            public const string Name = "send";
            public const string FullName = "microsoft.graph.send";
        }

        public static class SendMail
        {
            public const string Name = "sendMail";
            public const string FullName = "microsoft.graph.sendMail";

            public static class Parameters
            {
                public const string Message = "message";
                /// <summary>
                /// The key "message" is also defined by AgentTasks.ReportCommandMessage;
                /// "saveToSentItems" is defined only here.
                /// </summary>
                public const string SaveToSentItems = "saveToSentItems";
            }
        }

        public static class Service
        {
            public static class Restart
            {
                public const string Name = "restartService";
                public const string FullName = "cyverex.graph.restartService";

                public static class Parameters
                {
                    public const string Delay = "delay";
                    public const string Maintenance = "maintenance";
                    /// <summary>
                    /// The key "maxMaintenanceDuration" is also defined by Storage.RunMaintenance,
                    /// each separately.
                    /// </summary>
                    public const string MaxMaintenanceDuration = "maxMaintenanceDuration";
                }
            }
        }

        /// <summary>
        /// Holds fifteen storage and database operations. ArchiveDatabaseDelete uses the shared
        /// ".delete" FullName; the others use names found nowhere else here.
        /// </summary>
        public static class Storage
        {
            public static class ArchiveDatabaseAdd
            {
                public const string Name = "addArchive";
                public const string FullName = "cyverex.graph.addArchive";

                public static class Parameters
                {
                    public const string Server = "server";
                    public const string Database = "database";
                    public const string DatabasePath = "databasePath";
                    public const string SqlAuthentication = "sqlAuthentication";
                    public const string User = "user";
                    public const string Password = "password";
                    public const string AdditionalParameters = "additionalParameters";
                    /// <summary>
                    /// ArchiveDatabaseAdd defines eight keys, all also present in ConfigureDatabase
                    /// and ValidateDatabase; it lacks "azureSql", "restart", "copyData" and
                    /// "overrideOwner".
                    /// </summary>
                    public const string CreateMissingDatabase = "createMissingDatabase";
                }
            }

            public static class ArchiveDatabaseAttach
            {
                public const string Name = "attachArchive";
                public const string FullName = "cyverex.graph.attachArchive";
            }

            public static class ArchiveDatabaseDelete
            {
                public const string Name = "delete";
                public const string FullName = "cyverex.graph.delete";

                public static class Parameters
                {
                    /// <summary>
                    /// ArchiveDatabaseDelete takes only "force" under the shared ".delete"
                    /// FullName.
                    /// </summary>
                    public const string Force = "force";
                }
            }

            public static class ArchiveDatabaseDetach
            {
                public const string Name = "detachArchive";
                public const string FullName = "cyverex.graph.detachArchive";
            }

            public static class ArchiveDatabaseMakeDefault
            {
                public const string Name = "makeDefault";
                public const string FullName = "cyverex.graph.makeDefault";
            }

            public static class ArchiveDatabaseUpgrade
            {
                public const string Name = "upgradeArchive";
                public const string FullName = "cyverex.graph.upgradeArchive";

                public static class Parameters
                {
                    /// <summary>
                    /// The key "ignoreOwner" differs from "overrideOwner" in ConfigureDatabase and
                    /// ValidateDatabase.
                    /// </summary>
                    public const string IgnoreOwner = "ignoreOwner";
                }
            }

            public static class ChangePassword
            {
                public const string Name = "changePassword";
                public const string FullName = "cyverex.graph.changePassword";

                public static class Parameters
                {
                    /// <summary>
                    /// ChangePassword takes "newPassword", not the "password" key used elsewhere.
                    /// </summary>
                    public const string NewPassword = "newPassword";
                }
            }

            public static class Compact
            {
                public const string Name = "compactStorage";
                public const string FullName = "cyverex.graph.compactStorage";
            }

            public static class ConfigureCredentials
            {
                public const string Name = "configureCredentials";
                public const string FullName = "cyverex.graph.configureCredentials";

                public static class Parameters
                {
                    public const string SqlAuthentication = "sqlAuthentication";
                    public const string User = "user";
                    /// <summary>
                    /// ConfigureCredentials takes three keys, the same strings as the credential
                    /// keys in ConfigureDatabase.
                    /// </summary>
                    public const string Password = "password";
                }
            }

            /// <summary>
            /// ConfigureDatabase and ValidateDatabase define the same twelve keys with identical
            /// strings; only Name and FullName tell them apart.
            /// </summary>
            public static class ConfigureDatabase
            {
                public const string Name = "configureDatabase";
                public const string FullName = "cyverex.graph.configureDatabase";

                public static class Parameters
                {
                    public const string Server = "server";
                    public const string Database = "database";
                    public const string DatabasePath = "databasePath";
                    public const string SqlAuthentication = "sqlAuthentication";
                    public const string User = "user";
                    public const string Password = "password";
                    public const string AzureSql = "azureSql";
                    public const string AdditionalParameters = "additionalParameters";
                    public const string Restart = "restart";
                    public const string CopyData = "copyData";
                    public const string OverrideOwner = "overrideOwner";
                    public const string CreateMissingDatabase = "createMissingDatabase";
                }
            }

            public static class GrantOwner
            {
                public const string Name = "grantOwner";
                public const string FullName = "cyverex.graph.grantOwner";

                public static class Parameters
                {
                    /// <summary>
                    /// GrantOwner and GrantSysAdmin each take only "login", each as its own
                    /// constant.
                    /// </summary>
                    public const string Login = "login";
                }
            }

            public static class GrantSysAdmin
            {
                public const string Name = "grantSysAdmin";
                public const string FullName = "cyverex.graph.grantSysAdmin";

                public static class Parameters
                {
                    public const string Login = "login";
                }
            }

            public static class RunDiagnostics
            {
                public const string Name = "runDiagnostics";
                public const string FullName = "cyverex.graph.runDiagnostics";

                public static class Parameters
                {
                    public const string Command = "command";
                    public const string Timeout = "timeout";
                    public const string CollectOutput = "collectOutput";
                    public const string Wait = "wait";
                    /// <summary>
                    /// RunDiagnostics takes five keys; "timeout", "collectOutput" and "master"
                    /// appear nowhere else here.
                    /// </summary>
                    public const string Master = "master";
                }
            }

            public static class RunMaintenance
            {
                public const string Name = "runMaintenance";
                public const string FullName = "cyverex.graph.runMaintenance";

                public static class Parameters
                {
                    /// <summary>
                    /// RunMaintenance uses "restartDelay", while Service.Restart uses "delay" for
                    /// its own key.
                    /// </summary>
                    public const string RestartDelay = "restartDelay";
                    public const string MaxMaintenanceDuration = "maxMaintenanceDuration";
                }
            }

            public static class ValidateDatabase
            {
                public const string Name = "validateDatabase";
                public const string FullName = "cyverex.graph.validateDatabase";

                public static class Parameters
                {
                    public const string Server = "server";
                    public const string Database = "database";
                    public const string DatabasePath = "databasePath";
                    public const string SqlAuthentication = "sqlAuthentication";
                    public const string User = "user";
                    public const string Password = "password";
                    public const string AzureSql = "azureSql";
                    public const string AdditionalParameters = "additionalParameters";
                    public const string Restart = "restart";
                    public const string CopyData = "copyData";
                    public const string OverrideOwner = "overrideOwner";
                    public const string CreateMissingDatabase = "createMissingDatabase";
                }
            }
        }

        /// <summary>
        /// Holds ten storage management operations. DeleteStorage and ReplicateBackup share their
        /// FullNames with classes in other groups.
        /// </summary>
        public static class StorageMgmgt
        {
            public static class Acquire
            {
                public const string Name = "acquireStorage";
                public const string FullName = "cyverex.graph.acquireStorage";

                public static class Parameters
                {
                    public const string InititatorId = "inititatorId";
                    public const string InititatorType = "inititatorType";
                    /// <summary>
                    /// Acquire and GetStorageCrendentials define the same three keys with identical
                    /// strings.
                    /// </summary>
                    public const string ReadOnly = "readOnly";
                }
            }

            public static class AddAwsS3NetworkStorage
            {
                public const string Name = "addAwsS3NetworkStorage";
                public const string FullName = "cyverex.graph.addAwsS3NetworkStorage";

                public static class Parameters
                {
                    public const string Subscription = "subscription";
                    public const string Region = "region";
                    public const string ShareName = "shareName";
                    /// <summary>
                    /// AddAwsS3NetworkStorage takes four keys; AddAzureNetworkStorage below takes
                    /// the same four plus "resourceGroup".
                    /// </summary>
                    public const string StorageAccount = "storageAccount";
                }
            }

            public static class AddAzureNetworkStorage
            {
                public const string Name = "addAzureNetworkStorage";
                public const string FullName = "cyverex.graph.addAzureNetworkStorage";

                public static class Parameters
                {
                    public const string Subscription = "subscription";
                    public const string Region = "region";
                    public const string ResourceGroup = "resourceGroup";
                    public const string ShareName = "shareName";
                    public const string StorageAccount = "storageAccount";
                }
            }

            /// <summary>
            /// Its Parameters class declares a Name that is the key "name"; inside Parameters it
            /// hides the outer "addNetworkStorage" Name.
            /// </summary>
            public static class AddNetworkStorage
            {
                public const string Name = "addNetworkStorage";
                public const string FullName = "cyverex.graph.addNetworkStorage";

                public static class Parameters
                {
                    public const string Name = "name";
                    public const string Location = "location";
                    public const string Account = "account";
                    public const string Password = "password";
                    public const string Attach = "attach";
                    public const string Temporary = "temporary";
                }
            }

            public static class DeleteStorage
            {
                public const string Name = "delete";
                public const string FullName = "cyverex.graph.delete";

                public static class Parameters
                {
                    public const string RemovePlanEntries = "removePlanEntries";
                    /// <summary>
                    /// DeleteStorage takes "removePlanEntries" and "deleteBackups" under the shared
                    /// ".delete" FullName.
                    /// </summary>
                    public const string DeleteBackups = "deleteBackups";
                }
            }

            public static class DiscoverBackups
            {
                public const string Name = "discoverBackups";
                public const string FullName = "cyverex.graph.discoverBackups";
            }

            public static class GetStorageCrendentials
            {
                public const string Name = "getStorageCrendentials";
                public const string FullName = "cyverex.graph.getStorageCrendentials";

                public static class Parameters
                {
                    public const string InititatorId = "inititatorId";
                    public const string InititatorType = "inititatorType";
                    public const string ReadOnly = "readOnly";
                }
            }

            public static class RegisterBackup
            {
                public const string Name = "registerBackup";
                public const string FullName = "cyverex.graph.registerBackup";

                public static class Parameters
                {
                    public const string Metadata = "metadata";
                    public const string HostId = "hostId";
                    /// <summary>
                    /// The C# name PassPhrase maps to the all-lower-case key "passphrase".
                    /// </summary>
                    public const string PassPhrase = "passphrase";
                }
            }

            public static class Release
            {
                public const string Name = "releaseStorage";
                public const string FullName = "cyverex.graph.releaseStorage";

                public static class Parameters
                {
                    /// <summary>
                    /// Release takes "locationId", not the three keys Acquire defines.
                    /// </summary>
                    public const string LocationId = "locationId";
                }
            }

            public static class ReplicateBackup
            {
                public const string Name = "replicate";
                public const string FullName = "cyverex.graph.replicate";

                public static class Parameters
                {
                    public const string TargetStorage = "targetStorage";
                }
            }
        }

        /// <summary>
        /// Both team operations use the "microsoft.graph." prefix; only Archive defines a key.
        /// </summary>
        public static class Teams
        {
            public static class Archive
            {
                public const string Name = "archive";
                public const string FullName = "microsoft.graph.archive";

                public static class Parameters
                {
                    /// <summary>
                    /// The C# name is shorter than the wire key, which ends in "ForMembers";
                    /// requests carry the full string.
                    /// </summary>
                    public const string ShouldSetSpoSiteReadOnly = "shouldSetSpoSiteReadOnlyForMembers";
                }
            }

            public static class Unarchive
            {
                public const string Name = "unarchive";
                public const string FullName = "microsoft.graph.unarchive";
            }
        }

        public static class Telemetry
        {
            /// <summary>
            /// Report and Update define no keys; the wire names are "reportTelemetry" and
            /// "updateTelemetryService".
            /// </summary>
            public static class Report
            {
                public const string Name = "reportTelemetry";
                public const string FullName = "cyverex.graph.reportTelemetry";
            }

            public static class Update
            {
                public const string Name = "updateTelemetryService";
                public const string FullName = "cyverex.graph.updateTelemetryService";
            }
        }

        /// <summary>
        /// AddLink and RemoveLink have only Names and no keys.
        /// </summary>
        public static class UI
        {
            public static class AddLink
            {
                public const string Name = "addLink";
            }

            public static class RemoveLink
            {
                public const string Name = "removeLink";
            }
        }

        public static class Undelete
        {
            public const string Name = "undelete";
            public const string FullName = "cyverex.graph.undelete";

            public static class Parameters
            {
                public const string Id = "id";
                /// <summary>
                /// The key "objectType" is also defined by GetDeletedByIds; Undelete adds "id" and
                /// "properties".
                /// </summary>
                public const string ObjectType = "objectType";
                public const string Properties = "properties";
            }
        }

        public static class Update
        {
            /// <summary>
            /// Update has a FullName but no keys; UpdateWithPreCondition below defines three.
            /// </summary>
            public const string Name = "update";
            public const string FullName = "cyverex.graph.update";
        }

        public static class UpdateWithPreCondition
        {
            public const string Name = "updateWithPreCondition";
            public const string FullName = "cyverex.graph.updateWithPreCondition";

            public static class Parameters
            {
                public const string Object = "object";
                public const string PartialUpdate = "partialUpdate";
                /// <summary>
                /// UpdateWithPreCondition takes "object", "partialUpdate" and "preCondition"; none
                /// of these appears anywhere else here.
                /// </summary>
                public const string PreCondition = "preCondition";
            }
        }
    }
}
