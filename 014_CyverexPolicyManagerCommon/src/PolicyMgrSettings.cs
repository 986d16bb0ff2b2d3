/*
 * Holds the service-wide settings: mail delivery over SMTP or a mailbox, export and report
 * containers, the account that runs rules, session and run-time limits, and the SQL target for
 * change history. It also defines a separate notification address block. GetDefault builds a fresh
 * set of starting values.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [Serializable, DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class NotificationSettings
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public string To { get; set; }

        [DataMember]
        public string Cc { get; set; }

        [DataMember]
        public string BCc { get; set; }

        [DataMember]
        public string Subject { get; set; }
    }

    /// <summary>
    /// The contract name Settings replaces the class name in serialized data. Renaming the class
    /// leaves stored data readable, but changing Name or Namespace does not.
    /// </summary>
    [Serializable, DataContract(Name = "Settings", Namespace = "http://Cyverex.PolicyManager")]
    public class PolicyManagerSettings
    {
        [DataMember]
        public EmailSettingsTypeEnum EmailSettingsType { get; set; }

        [DataMember]
        public string ExoSenderMailbox { get; set; }

        [DataMember]
        public string ExoDefaultMailbox { get; set; }

        [DataMember]
        public string SmtpServerName { get; set; }

        [DataMember]
        public int SmtpPort { get; set; }

        [DataMember]
        public string SmtpAccountName { get; set; }

        [DataMember]
        public string SmtpPassword { get; set; }

        [DataMember]
        public string SmtpFrom { get; set; }

        /// <summary>
        /// SmtpLimit is a string, so the default "Unlimited" is text rather than a number.
        /// </summary>
        [DataMember]
        public string SmtpLimit { get; set; }

        [DataMember]
        public bool SmtpEnableSSL { get; set; }

        [DataMember]
        public string ContainerForExportFiles { get; set; }

        [DataMember]
        public string ContainerForReportFiles { get; set; }

        [DataMember]
        public string AccountToExecuteRules { get; set; }

        [DataMember]
        public string AccountPassword { get; set; }

        [DataMember]
        public string SmtpNotify { get; set; }

        [DataMember]
        public Guid DefaultOutputType { get; set; }

        [DataMember]
        public string DefaultOutputStyle { get; set; }

        [DataMember]
        public int MaxLimitedSession { get; set; }

        [DataMember]
        public int MaxParallelSession { get; set; }

        [DataMember]
        public string SqlInstanceCH { get; set; }

        [DataMember]
        public string SqlCredentialsCH { get; set; }

        [DataMember]
        public string SqlDatabaseCH { get; set; }

        [DataMember]
        public string SqlTableCH { get; set; }

        [DataMember]
        public int MaxRuleRunTime { get; set; }

        /// <summary>
        /// Sets most string settings to "" instead of null, the port to 25, the limit to
        /// "Unlimited", two limited and two parallel sessions, and MaxRuleRunTime to 48. Members
        /// not listed keep their type defaults: ExoSenderMailbox, ExoDefaultMailbox,
        /// DefaultOutputStyle and the Sql*CH values stay null, and EmailSettingsType holds its zero
        /// value. Each call returns a new instance, so callers can change it without affecting
        /// other callers.
        /// </summary>
        public static PolicyManagerSettings GetDefault()
        {
            return new PolicyManagerSettings
            {
                SmtpServerName = "",
                SmtpPort = 25,
                SmtpFrom = "",
                SmtpLimit = "Unlimited",
                SmtpNotify = string.Empty,
                SmtpAccountName = "",
                SmtpPassword = "",
                SmtpEnableSSL = false,
                AccountPassword = "",
                AccountToExecuteRules = "",
                ContainerForExportFiles = "",
                ContainerForReportFiles = "",
                MaxLimitedSession = 2,
                MaxParallelSession = 2,
                MaxRuleRunTime = 48
            };
        }
    }
}
