/*
 * Declares the schema contract classes for jobs, for the record of a single job run, and for the
 * action configurations a job can carry: export to CSV, HTML or JSON, run a query, and send files
 * by mail or Teams. It also declares product update tracking and uninstall settings. No class here
 * declares a field; every property reads and writes through the inherited GetMember and SetMember,
 * so values are held wherever those base members keep them. Most concrete classes set a
 * cyverex.graph.* objectType in their constructor. A derived constructor body runs after its base
 * constructor, so the most-derived assignment is the value that remains. Attributes such as
 * Required, System, Confidential and Encrypted only mark properties here; no code in this file
 * acts on them.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    #region UninstallADFRDCSettings job

    /// <summary>
    /// Extends the inherited forest-recovery settings with the credentials this uninstall needs,
    /// and pins the recovery method to depromoteAD.
    /// </summary>
    public class uninstallADFRDCSettings : forestRecoveryDCSettings
    {
        /// <summary>
        /// The explicit base() call runs first, so the two assignments below overwrite whatever
        /// objectType and recoveryMethod the base constructor set.
        /// </summary>
        public uninstallADFRDCSettings() : base()
        {
            this.objectType = "cyverex.graph.uninstallADFRDCSettings";
            this.recoveryMethod = controllerRecoveryMethod.depromoteAD;
        }

        /// <summary>
        /// Carries Confidential and Encrypted marks but no Required mark, so unlike domainUserName
        /// it may be left unset.
        /// </summary>
        [Confidential]
        [Encrypted]
        public string dSRMPassword
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The only member of this class marked Required; the two passwords are marked Confidential
        /// and Encrypted instead.
        /// </summary>
        [Required]
        public string domainUserName
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [Confidential]
        [Encrypted]
        public string domainUserPassword
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }
    #endregion


    #region Base job classes

    /// <summary>
    /// Defines the logic execution job
    /// </summary>
    [DisableCreation(Value = true)]
    public class job : scheduledRule
    {
        /// <summary>
        /// Sets no objectType, so a plain job keeps whatever the base constructor assigned.
        /// exportJob and reportingJob set their own type after this body runs.
        /// </summary>
        public job()
        {

        }

        /// <summary>
        /// Conventional name for per-component jobs - when configuration is complete
        /// </summary>
        [System()]
        public bool configured
        {
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Marks a job the service itself defines and keeps.
        /// </summary>
        [System()]
        public bool systemEntity
        {
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// System-marked, like the flags above it; nothing in this class assigns it.
        /// </summary>
        [System()]
        public string targetName
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The ID of the driver job in Schedule-->Schedules
        /// </summary>
        [System()]
        public string masterJobId
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Holds the past runs as jobRecord entries, unlike runningInstance and
        /// lastCompletedInstance, which each hold one record. Nothing here limits how long this
        /// array grows.
        /// </summary>
        public jobRecord[] executionHistory
        {
            get
            {
                return this.GetMember<jobRecord[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Maintained by the execution runtime. Do not alter.
        /// </summary>
        public jobRecord runningInstance
        {
            get
            {
                return this.GetMember<jobRecord>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Maintained by the execution runtime. Do not alter.
        /// </summary>
        public jobRecord lastCompletedInstance
        {
            get
            {
                return this.GetMember<jobRecord>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Notification rules for this job; the class places no Required mark on them, so a job may
        /// have none.
        /// </summary>
        public jobNotificationRule[] notificationRules
        {
            get
            {
                return this.GetMember<jobNotificationRule[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Defines the single execution of a job
    /// </summary>
    [DisableCreation(Value = true)]
    [DisabledUpdate(Value = true)]
    public class jobRecord : ruleExecutionRecord
    {
        /// <summary>
        /// A jobRecord keeps the actionResults it inherits from ruleExecutionRecord and adds three
        /// things for that one run: the parameters used, the history records produced and the
        /// alerts raised.
        /// </summary>
        public jobRecord()
        {

        }

        /// <summary>
        /// The parameters of the job could be overridden by calling the applet
        /// </summary>
        public ruleParameters parameters
        {
            get
            {
                return this.GetMember<ruleParameters>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The results of the job execution
        /// </summary>
        public historyRecord[] producedChanges
        {
            get
            {
                return this.GetMember<historyRecord[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Typed from the Alerting namespace imported above; no Required mark, so a run may record
        /// no alerts.
        /// </summary>
        public alert[] alerts
        {
            get
            {
                return this.GetMember<alert[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Defines the settings for a job
    /// </summary>
    public abstract class jobSettings : directoryObject
    {
        /// <summary>
        /// The ID of the owning job
        /// </summary>
        public string jobId
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    #endregion

    #region Update job

    /// <summary>
    /// Tracks one product update run: its start and stop times, the versions it moves between, the
    /// target component, its state and result, where results, logs and work files go, and the
    /// messages it logged. Every member is System-marked, and name is the only Required one.
    /// </summary>
    [DisplayName("Product Update Job")]
    public class productInstallationJob : persistentEntity
    {
        /// <summary>
        /// The one member of this class that is Required and also listed in AnrSet.
        /// </summary>
        [Required]
        [DefaultSet]
        [AnrSet]
        [System]
        public string name
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Nullable, so a run that has no recorded start can hold null instead of a placeholder
        /// date. stoppedDateTime below works the same way for a run that has not stopped.
        /// </summary>
        [System()]
        [DefaultSet()]
        public DateTime? startedDateTime
        {
            get
            {
                return this.GetMember<DateTime?>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        [DefaultSet()]
        public DateTime? stoppedDateTime
        {
            get
            {
                return this.GetMember<DateTime?>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Versions are plain strings, so no format or ordering check applies to them here;
        /// comparing fromVersion with toVersion needs a parse by the caller.
        /// </summary>
        [System()]
        public string fromVersion
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        public string toVersion
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        public string componentId
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// result and executionState are kept as separate values, so a run's outcome and its
        /// progress can each be set on its own.
        /// </summary>
        [System()]
        public executionResult result
        {
            get
            {
                return this.GetMember<executionResult>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        public executionState executionState
        {
            get
            {
                return this.GetMember<executionState>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// This path, logsArchivePath and workFolder are plain strings; this class does not check
        /// that they exist or are well formed.
        /// </summary>
        [System()]
        public string resultsPath
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        public string logsArchivePath
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        public string workFolder
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Holds the messages inline. Each productInstallationMessage also has its own jobId
        /// string, and no code here makes that id match this job.
        /// </summary>
        [System()]
        public productInstallationMessage[] messages
        {
            get
            {
                return this.GetMember<productInstallationMessage[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// One logged line of an update run, with a severity; it refers back to its job only through
    /// the plain jobId string.
    /// </summary>
    public class productInstallationMessage : persistentEntity
    {
        [System()]
        [DefaultSet()]
        [AnrSet()]
        public string message
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        [DefaultSet()]
        public severity severity
        {
            get
            {
                return this.GetMember<severity>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [System()]
        public string jobId
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    #endregion

    #region Export job

    /// <summary>
    /// The CSV variant adds only expandedProperties to the shared source, filter, ordering and
    /// output settings of exportActionConfig.
    /// </summary>
    [DisplayName("Export to CSV")]
    public class csvExportActionConfig : exportActionConfig
    {
        /// <summary>
        /// exportActionConfig's constructor runs first and sets its own objectType; this assignment
        /// runs afterward and replaces it, so a new instance reports the CSV type.
        /// </summary>
        public csvExportActionConfig()
        {
            this.objectType = "cyverex.graph.csvExportActionConfig";
        }

        /// <summary>
        /// Declared separately here and on htmlExportActionConfig rather than on the base class, so
        /// jsonExportActionConfig has no such member.
        /// </summary>
        public string[] expandedProperties
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Abstract base for every export action. It holds what to read (sourcePath, filter,
    /// properties), how to sort it, where to write it (reportName as the folder, fileName as the
    /// file), an optional description and time zone, whether to raise an alert, and the initiating
    /// domain. Instances come only from its subclasses.
    /// </summary>
    public abstract class exportActionConfig : actionConfig
    {
        /// <summary>
        /// Each subclass in this file overwrites this objectType in its own constructor, which runs
        /// after this one. No instance of those subclasses keeps this value.
        /// </summary>
        public exportActionConfig()
        {
            this.objectType = "cyverex.graph.exportActionConfig";
        }

        public string sourcePath
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Kept as one raw string; nothing here parses or checks it.
        /// </summary>
        public string filter
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Has no Required mark, so an export may leave the column list unset.
        /// </summary>
        public string[] properties
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// orderBy is an array of keys but orderDirection is one value, so a single direction is
        /// stored for the whole list of keys. runQueryActionConfig, by contrast, stores orderBy as
        /// one string.
        /// </summary>
        public string[] orderBy
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public orderByDirection orderDirection
        {
            get
            {
                return this.GetMember<orderByDirection>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The name of the folder containing the report
        /// </summary>
        [Required]
        public string reportName
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The name of the file to serve as the report
        /// </summary>
        [Required]
        public string fileName
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public string description
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// A plain string; this class does not convert it to a time zone object or check its
        /// format.
        /// </summary>
        public string timeZone
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Only a flag stored on the config; it has no link to any alert type in this class.
        /// </summary>
        public bool createAlert
        {
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The ID of the domain in whose context the action executes.
        /// </summary>
        public string initiatorId
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Result of an export run; reportFile is a softLink that points to the produced file rather
    /// than holding its contents.
    /// </summary>
    public class exportActionResult : actionResult
    {
        public exportActionResult()
        {
            this.objectType = "cyverex.graph.exportActionResult";
        }

        public softLink reportFile
        {
            get
            {
                return this.GetMember<softLink>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// A job subtype that adds a reports array to what it inherits from job.
    /// </summary>
    [DisplayName("Export Job")]
    public class exportJob : job
    {
        public exportJob()
        {
            // Runs after job's empty constructor, so this is the objectType an exportJob reports.
            this.objectType = "cyverex.graph.exportJob";
        }

        /// <summary>
        /// Only for single export configurations, otherwise found in actions
        /// </summary>
        public report[] reports
        {
            get
            {
                return this.GetMember<report[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// The HTML variant adds layout control to the base export settings: a template, expanded and
    /// detail columns, grouping with per-group header columns, and summary blocks that each name
    /// their own query.
    /// </summary>
    [DisplayName("Export to HTML")]
    public class htmlExportActionConfig : exportActionConfig
    {
        public htmlExportActionConfig()
        {
            this.objectType = "cyverex.graph.htmlExportActionConfig";
        }

        public string template
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public string[] expandedProperties
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public string[] detailsProperties
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// A single grouping property, while groupHeaderProperties lists the columns shown for each
        /// group. Neither one is checked against properties here.
        /// </summary>
        public string groupBy
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public string[] groupHeaderProperties
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public htmlExportSummaryEntry[] summaryEntries
        {
            get
            {
                return this.GetMember<htmlExportSummaryEntry[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// One summary block of an HTML export. It names its own query through queryPath and
    /// queryOptions, separate from the export's sourcePath and filter, and lists the properties to
    /// show, whether to generate links and whether to show a severity icon. It derives from
    /// GraphObject and sets no objectType.
    /// </summary>
    public class htmlExportSummaryEntry : GraphObject
    {
        public string name
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public string queryPath
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Stored as one raw string, not split into filter and order fields as in
        /// exportActionConfig.
        /// </summary>
        public string queryOptions
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public string[] properties
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public bool generateLinks
        {
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public bool showSeverityIcon
        {
            get
            {
                return this.GetMember<bool>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Adds no members; only the objectType set by its constructor sets it apart from the base
    /// export settings.
    /// </summary>
    [DisplayName("Export to JSON")]
    public class jsonExportActionConfig : exportActionConfig
    {
        public jsonExportActionConfig()
        {
            this.objectType = "cyverex.graph.jsonExportActionConfig";
        }
    }

    #endregion

    #region Reporting job

    /// <summary>
    /// A job that holds both a queryPath and a savedQuery, plus the reports it keeps. Nothing in
    /// this class decides which of the two sources applies when both are set.
    /// </summary>
    [DisplayName("Reporting Job")]
    public class reportingJob : job
    {
        public reportingJob()
        {
            this.objectType = "cyverex.graph.reportingJob";
        }

        [DefaultSet]
        [DisplayName("Path")]
        public string queryPath
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        // section: Report
        public savedQuery savedQuery
        {
            get
            {
                return this.GetMember<savedQuery>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public report[] reports
        {
            get
            {
                return this.GetMember<report[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    #endregion

    #region Query execution job

    /// <summary>
    /// A query action: the target collection, an optional saved query link, the columns to return,
    /// and a single orderBy string with one direction.
    /// </summary>
    [DisplayName("Run Query")]
    public class runQueryActionConfig : actionConfig
    {
        public runQueryActionConfig()
        {
            this.objectType = "cyverex.graph.runQueryActionConfig";
        }

        [DefaultSet]
        public collectionSoftLink target
        {
            get
            {
                return this.GetMember<collectionSoftLink>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [DefaultSet]
        public softLink savedQuery
        {
            get
            {
                return this.GetMember<softLink>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [DefaultSet()]
        public string[] properties
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        [DefaultSet]
        public string orderBy
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        public orderByDirection orderDirection
        {
            get
            {
                return this.GetMember<orderByDirection>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Declares no members of its own; only its objectType tells it apart from a plain
    /// actionResult.
    /// </summary>
    public class runQueryActionResult : actionResult
    {
        public runQueryActionResult()
        {
            this.objectType = "cyverex.graph.runQueryActionResult";
        }
    }

    #endregion

    #region Send file job

    /// <summary>
    /// Shared base for delivering report files. It holds the files and the connector as softLinks,
    /// plus a subject and body that are both Required. The mail and Teams subclasses add the
    /// addressing.
    /// </summary>
    public abstract class sendFileActionConfig : actionConfig
    {
        /// <summary>
        /// The report files to send
        /// </summary>
        public softLink[] files
        {
            get
            {
                return this.GetMember<softLink[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The connector to use for delivery
        /// </summary>
        public softLink connector
        {
            get
            {
                return this.GetMember<softLink>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The report email subject
        /// </summary>
        [Required]
        public string subject
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The report email body
        /// </summary>
        [Required()]
        public string body
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Mail delivery adds a sender, a recipient list and an attachment option. recipients has no
    /// Required mark, so an unset list is not rejected by any attribute here.
    /// </summary>
    [DisplayName("Send Report via Mail")]
    public class sendMailActionConfig : sendFileActionConfig
    {
        public sendMailActionConfig()
        {
            this.objectType = "cyverex.graph.sendMailActionConfig";
        }

        /// <summary>
        /// Report sender
        /// </summary>
        public string fromAddress
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The recipients of the report
        /// </summary>
        public string[] recipients
        {
            get
            {
                return this.GetMember<string[]>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The option to deliver the report
        /// </summary>
        public attachmentMethod attachmentOption
        {
            get
            {
                return this.GetMember<attachmentMethod>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }

    /// <summary>
    /// Teams delivery names its team and channel as plain strings. attachmentOption is declared
    /// again here rather than on the base class, so each subclass has its own copy.
    /// </summary>
    [DisplayName("Send Report via Teams")]
    public class sendTeamsActionConfig : sendFileActionConfig
    {
        public sendTeamsActionConfig()
        {
            this.objectType = "cyverex.graph.sendTeamsActionConfig";
        }

        /// <summary>
        /// Team name
        /// </summary>
        public string team
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// Channel name
        /// </summary>
        public string channel
        {
            get
            {
                return this.GetMember<string>();
            }

            set
            {
                this.SetMember(value);
            }
        }

        /// <summary>
        /// The option to deliver the report
        /// </summary>
        public attachmentMethod attachmentOption
        {
            get
            {
                return this.GetMember<attachmentMethod>();
            }

            set
            {
                this.SetMember(value);
            }
        }
    }
    #endregion
}
