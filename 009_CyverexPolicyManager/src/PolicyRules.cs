/*
 * Defines the data contracts the service exchanges: policy rules, notification settings, service
 * settings and run history records. The rule, settings and history types get XML round-tripping
 * through one static XmlSerializer per type. ToXml writes a UTF-8 declaration line itself and then
 * indented XML with the writer's own declaration suppressed. FromXml parses with external
 * resolution disabled and returns null when the root is not the expected type.
 * PolicyManagerSettings encrypts its two password fields on a copy before writing and decrypts
 * them after reading, so the objects hold plain passwords while the XML holds encrypted ones.
 */
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.IO;

namespace Cyverex.PolicyManager
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using SecurityResources;
    using System.ComponentModel;

    /// <summary>
    /// XmlInclude and KnownType both register RetentionPolicyRule, so the XML serializer and the
    /// data contract serializer can each handle a derived rule where a PolicyRule is declared.
    /// </summary>
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    [XmlInclude(typeof(RetentionPolicyRule))]
    [KnownType(typeof(RetentionPolicyRule))]
    public class PolicyRule
    {        
        [DataMember]
        public Guid RuleId;
        [DataMember]
        public RuleTypeEnum RuleType;
        [DataMember]
        public bool Enabled;
        [DataMember]
        public string Name;
        [DataMember]
        public string Description;
        [DataMember]
        public NotificationSettings Notification;
        [DataMember]
        public PmSchedule Schedule;

        /// <summary>
        /// Built once and reused by every ToXml and FromXml call on this type.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(PolicyRule));
        
        public string ToXml()
        {
            StringBuilder outString = new StringBuilder();

            // The declaration is written as text because a writer over a StringBuilder would
            // declare UTF-16. OmitXmlDeclaration keeps the declaration from appearing twice.
            outString.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            var settings = new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
            using (var writer = XmlWriter.Create(outString, settings))
            {
               _serializer.Serialize(writer, this);
            }
            
            return outString.ToString();
        }

        public static PolicyRule FromXml(string xml)
        {
            
            using (XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml)))
            {
                // Clearing XmlResolver stops the reader from loading external DTDs or entities
                // named in the input.
                xmlReader.XmlResolver = null;
                var obj = _serializer.Deserialize(xmlReader);
                // The as cast yields null instead of throwing when the result is not a PolicyRule;
                // a RetentionPolicyRule still passes.
                var retVal = obj as PolicyRule;

                return retVal;
            }
        }
    }

    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class RetentionPolicyRule : PolicyRule
    {        
        [DataMember]
        public string ObjectClass;
        [DataMember]
        public List<string> SearchPaths;
    }

    [DataContract(Name="Notification", Namespace = "http://Cyverex.PolicyManager")]
    public class NotificationSettings
    {
        [DataMember]
        public bool Enabled;
        [DataMember]
        public string To;
        [DataMember]
        public string Cc;
        [DataMember]
        public string BCc;
        [DataMember]
        public string Subject;
    }

    /// <summary>
    /// Mail server details and the account used to run rules. Only the two password fields are
    /// encrypted in the XML form.
    /// </summary>
    [DataContract(Name="Settings", Namespace = "http://Cyverex.PolicyManager")]
    public class PolicyManagerSettings
    {
        [DataMember]
        public string SmtpServerName;
        [DataMember]
        public int SmtpPort;
        [DataMember]
        public string SmtpAccountName;
        [DataMember]
        public string SmtpPassword;
        [DataMember]
        public string SmtpFrom;
        [DataMember]
        public bool SmtpEnableSSL;
        [DataMember]
        public string AccountToExecuteRules;
        [DataMember]
        public string AccountPassword;
        
        
        private static XmlSerializer _serializer = new XmlSerializer(typeof(PolicyManagerSettings));

        /// <summary>
        /// Encrypts both password fields in place on the object it is given. UHP must use exactly
        /// the same parameters to reverse the encryption.
        /// </summary>
        private static PolicyManagerSettings HP(PolicyManagerSettings settings)
        {
            settings.AccountPassword = RijndaelImpl.Encrypt(settings.AccountPassword, "<pass-phrase-placeholder>", "<salt-placeholder>", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            settings.SmtpPassword = RijndaelImpl.Encrypt(settings.SmtpPassword, "<pass-phrase-placeholder>", "<salt-placeholder>", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            return settings;
        }

        /// <summary>
        /// Reverses HP in place on the deserialized object.
        /// </summary>
        private static PolicyManagerSettings UHP(PolicyManagerSettings settings)
        {
            settings.AccountPassword = RijndaelImpl.Decrypt(settings.AccountPassword, "<pass-phrase-placeholder>", "<salt-placeholder>", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            settings.SmtpPassword = RijndaelImpl.Decrypt(settings.SmtpPassword, "<pass-phrase-placeholder>", "<salt-placeholder>", "SHA1", 2, "IV_PLACEHOLDER16", 256);
            return settings;
        }

        public string ToXml()
        {
            StringBuilder outString = new StringBuilder();

            outString.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            var settings = new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
            using (var writer = XmlWriter.Create(outString, settings))
            {
                // MemberwiseClone is a shallow copy, but HP only replaces the two string fields,
                // so the caller's object keeps its plain passwords.
                _serializer.Serialize(writer, PolicyManagerSettings.HP((PolicyManagerSettings)this.MemberwiseClone()));
            }

            return outString.ToString();
        }

        public static PolicyManagerSettings FromXml(string xml)
        {

            using (XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml)))
            {
                xmlReader.XmlResolver = null;
                var obj = _serializer.Deserialize(xmlReader);
                var retVal = obj as PolicyManagerSettings;
                // Decryption happens before the object is returned, so callers get plain
                // passwords.
                return PolicyManagerSettings.UHP(retVal);
            }
        }
    }

    /// <summary>
    /// One execution of a rule: timing, initiator, counts of objects found and failed, mail result,
    /// and the per-object entries.
    /// </summary>
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]
    public class RunHistoryRecord
    {
        [DataMember]
        public long Id;
        [DataMember]
        public Guid RecordId;
        [DataMember]
        public Guid RuleId;
        [DataMember]
        public string RuleName;
        [DataMember]
        public DateTime StartDateUtc;
        [DataMember]
        public DateTime EndDateUtc;
        // Object details
        [DataMember]
        public List<OpDetails> DetailsRecords;
        [DataMember]
        public MailSendResultEnum MailSendResult;
        [DataMember]
        public string MailRecipients;        
        [DataMember]
        public string Initiator;
        [DataMember]
        public int ObjectsFound;
        [DataMember]
        public int ObjectsErrors;
        [DataMember]        
        public ExecutionTypeEnum ExecutionType;
        [DataMember]        
        public RunHistoryResultEnum Result;
        [DataMember]
        public string ErrorDetails;
        
        private static XmlSerializer _serializer = new XmlSerializer(typeof(RunHistoryRecord));
                
        public string ToXml()
        {
            StringBuilder outString = new StringBuilder();

            outString.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            var settings = new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
            using (var writer = XmlWriter.Create(outString, settings))
            {
                _serializer.Serialize(writer, this);
            }
            
            return outString.ToString();
        }

        public static RunHistoryRecord FromXml(string xml)
        {
            
            using (XmlTextReader xmlReader = new XmlTextReader(new StringReader(xml)))
            {
                xmlReader.XmlResolver = null;
                var obj = _serializer.Deserialize(xmlReader);
                var retVal = obj as RunHistoryRecord;
                return retVal;
            }
        }
    }

    /// <summary>
    /// Entry for a single object within a run record, with its own result and error text.
    /// </summary>
    [DataContract(Namespace = "http://Cyverex.PolicyManager")]    
    public class OpDetails
    {
        [DataMember]
        public string ObjectDn;
        [DataMember]
        public string ParentContainer;
        [DataMember]
        public string ObjectClass;
        [DataMember]
        public string ObjectName;
        [DataMember]
        public string ActionName; 
        [DataMember]
        public string ActionDetails;
        [DataMember]        
        public RunHistoryResultEnum Result;
        [DataMember]
        public string ErrorDetails;
    }
}
