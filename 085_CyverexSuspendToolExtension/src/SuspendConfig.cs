/*
 * Keeps the tool's settings as an XML file under the user's local application data folder, loads
 * them with a fallback to built-in defaults, and saves them back. ConfigManager works out the file
 * path, reads the text, passes it to ToolConfiguration.FromXml and rejects any file whose version
 * differs from CurrentConfigVersion. On any load failure it returns a freshly built default
 * configuration. ToolConfiguration holds report flags and folders plus three arrays of
 * PolicyConfig subclasses, all written and read by one shared XmlSerializer. Each subclass reports
 * a type string through GetConfigType, which UpdateSetPolicyConfig uses as the key to replace or
 * append entries.
 */
using Cyverex.SuspendTool.Extension.Misc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension
{
    class ConfigManager
    {
        /// <summary>
        /// Starts with a backslash because GetConfigFilePath glues it straight onto the folder
        /// path, giving "&lt;LocalAppData&gt;\SupsendTool\ConfigData.xml".
        /// </summary>
        public static readonly string configSubFolder = @"\SupsendTool\ConfigData.xml";

        /// <summary>
        /// Plain string formatting is used because Path.Combine would treat the rooted second part
        /// as the whole result and drop the local application data folder.
        /// </summary>
        public static string GetConfigFilePath()
        {
            return string.Format(@"{0}{1}",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), configSubFolder);
        }
        /// <summary>
        /// Callers never get null: a missing file, unreadable XML, a null deserialization result or
        /// a version mismatch all end in the default configuration being returned.
        /// </summary>
        public static ToolConfiguration LoadConfiguration(string configFile = null)
        {
            ADUCMenuExtension.GetLogger().Trace("LoadConfiguration>> configFile:{0}", configFile ?? "<null>");
            try
            {
                string filePath = GetConfigFilePath();
                // A configFile that is blank or does not exist falls back silently to the default
                // path instead of failing.
                if (!string.IsNullOrWhiteSpace(configFile) && File.Exists(configFile))
                {
                    filePath = configFile;
                }
                ADUCMenuExtension.GetLogger().Trace(string.Format("Configuration file: {0}", filePath));
                // The true argument makes the reader detect the encoding from a byte order mark,
                // which matches the UTF-8 file that SaveConfiguration writes.
                using (StreamReader sr = new StreamReader(filePath, true))
                {
                    string configXmlString = sr.ReadToEnd();
                    sr.Close();
                    
                    // Malformed XML throws inside FromXml and lands in the catch below, like the
                    // version check.
                    ToolConfiguration cfg = ToolConfiguration.FromXml(configXmlString);
                    if (cfg != null)
                    {
                        // Only an exact ordinal match is accepted. A file marked "1.6", or one
                        // with no version attribute (null), throws here and is replaced wholesale
                        // by defaults, with no field-by-field carry-over.
                        if (string.CompareOrdinal(cfg.Version, ToolConfiguration.CurrentConfigVersion) != 0)
                            throw new Exception("Old configuration file found");

                        return cfg;
                    }
                    else
                    {
                        // Reached when the XML deserializes to something that is not a
                        // ToolConfiguration; execution falls through to the defaults.
                        ADUCMenuExtension.GetLogger().Trace("ToolConfiguration.FromXml is null");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging only its message, so the caller sees
                // just the default object.
                ADUCMenuExtension.GetLogger().Error(string.Format("Load Configuration exception: {0}", ex.Message));
            }
            ADUCMenuExtension.GetLogger().Trace("Create Default Configuration");
            // The defaults are not written to disk here; they exist only in memory until
            // SaveConfiguration is called.
            return new ToolConfiguration(true);
        }
        /// <summary>
        /// A null config is logged and ignored, and a blank filePath means the default path.
        /// Failures are shown in a message box and logged rather than rethrown, so the caller
        /// cannot detect them from the result.
        /// </summary>
        public static void SaveConfiguration(ToolConfiguration config, string filePath = null)
        {
            ADUCMenuExtension.GetLogger().Trace("SaveConfiguration>>");
            if (config == null)
            {
                ADUCMenuExtension.GetLogger().Error("SaveConfiguration config is null");
                return;
            }
            string actualFilePath = GetConfigFilePath();
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                actualFilePath = filePath;
            }
            try
            {
                ADUCMenuExtension.GetLogger().Trace(string.Format("Configuration file: {0}", actualFilePath));
                // Serializing before the file is opened means a serialization error leaves the
                // existing file untouched, because the truncating StreamWriter is never created.
                string configXmlString = config.ToXML();
                // The folder is only created when the file is absent. CreateDirectory does nothing
                // if the folder already exists.
                if (!File.Exists(actualFilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(actualFilePath));
                }
                // The false argument overwrites the whole file. Encoding.UTF8 writes a byte order
                // mark, which the reader in LoadConfiguration uses to detect the encoding.
                using (StreamWriter sw = new StreamWriter(actualFilePath, false, System.Text.Encoding.UTF8))
                {
                    sw.Write(configXmlString);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // The resource text is a format string that receives the target path as its only
                // argument.
                MessageBox.Show(
                    string.Format(Resources.CantSaveConfigurationToFile, actualFilePath),
                    Resources.SuspendToolMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                ADUCMenuExtension.GetLogger().Error(string.Format("Save Configuration exception: {0}", ex.Message));
            }
            ADUCMenuExtension.GetLogger().Trace("SaveConfiguration<<");
        }
    }

    /// <summary>
    /// The root element namespace must match the default namespace given to _serializer, or reading
    /// a saved file fails.
    /// </summary>
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("SuspendToolConfiguration", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class ToolConfiguration
    {
        /// <summary>
        /// LoadConfiguration compares file versions against this value, so changing it makes every
        /// existing file load as defaults.
        /// </summary>
        [XmlIgnore()]
        public static string CurrentConfigVersion = "1.7";

        /// <summary>
        /// Built once and reused by ToXML and FromXml, because constructing an XmlSerializer
        /// generates serialization code for the whole type graph.
        /// </summary>
        private static XmlSerializer _serializer = new XmlSerializer(typeof(ToolConfiguration), "urn:schemas-com:Cyverex.SuspendTool");

        /// <summary>
        /// Combined with the ProgramData folder, e.g. product "Suspend" and subfolder
        /// "SuspendReports" give "Cyverex Software\Suspend\SuspendReports".
        /// </summary>
        private const string RelativePathFormat = @"Cyverex Software\{0}\{1}";
        private const string ProductFolder = "Suspend";

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. It leaves Version and every array
        /// null, so a deserialized object holds only what the XML supplies.
        /// </summary>
        public ToolConfiguration()
        {
        }

        /// <summary>
        /// Uses GetConfigType as the key. The undo-user type replaces the whole undo array, and the
        /// undo-group type changes nothing. Any other type goes to the user or group list, chosen
        /// by forUSer, where it replaces the first entry of the same type or is appended. For
        /// example, a MoveObjectPolicyConfig passed for a six-entry default user list replaces
        /// index 1, while an unseen type grows the list to seven. A null polConf throws
        /// NullReferenceException at the first GetConfigType call.
        /// </summary>
        public void UpdateSetPolicyConfig(PolicyConfig polConf, bool forUSer)
        {
            if (polConf.GetConfigType() == "UndoGeneralUserSuspendPolicy")
            {
                // Any other entries in the undo array are dropped, not merged.
                UndoUserPolicyConfigs = new PolicyConfig[] { polConf };
            }
            else if (polConf.GetConfigType() == "UndoGeneralGroupSuspendPolicy")
            {
            }
            else if (forUSer)
            {
                if (UserPolicyConfigs == null)
                {
                    UserPolicyConfigs = new PolicyConfig[] { polConf };
                }
                else
                {
                    bool newConfig = true;
                    for (int index = 0; index < UserPolicyConfigs.Length; ++index)
                    {
                        // Only the first matching entry is replaced; later entries with the same
                        // type stay as they are.
                        if (UserPolicyConfigs[index].GetConfigType() == polConf.GetConfigType())
                        {
                            UserPolicyConfigs[index] = polConf;
                            newConfig = false;
                            break;
                        }
                    }
                    if (newConfig)
                    {
                        // Arrays are fixed-size, so the entries are copied into an array one
                        // element longer. The new entry goes last, and this order is the order
                        // written to the XML.
                        PolicyConfig[] newArr = new PolicyConfig[UserPolicyConfigs.Length + 1];
                        Array.Copy(UserPolicyConfigs, newArr, UserPolicyConfigs.Length);
                        newArr[UserPolicyConfigs.Length] = polConf;
                        UserPolicyConfigs = newArr;
                    }
                }
            }
            else
            {
                if (GroupPolicyConfigs == null)
                {
                    GroupPolicyConfigs = new PolicyConfig[] { polConf };
                }
                else
                {
                    bool newConfig = true;
                    for (int index = 0; index < GroupPolicyConfigs.Length; ++index)
                    {
                        if (GroupPolicyConfigs[index].GetConfigType() == polConf.GetConfigType())
                        {
                            GroupPolicyConfigs[index] = polConf;
                            newConfig = false;
                            break;
                        }
                    }
                    if (newConfig)
                    {
                        PolicyConfig[] newArr = new PolicyConfig[GroupPolicyConfigs.Length + 1];
                        Array.Copy(GroupPolicyConfigs, newArr, GroupPolicyConfigs.Length);
                        newArr[GroupPolicyConfigs.Length] = polConf;
                        GroupPolicyConfigs = newArr;
                    }
                }
            }
        }

        #region Default description & dirty attributes
        /// <summary>
        /// Adds a description rule from resources, then one entry with a null Rule for each name in
        /// the comma-separated resource. Split does not trim, so spaces after commas stay part of
        /// the names, and an empty resource yields one entry with an empty name.
        /// </summary>
        private List<UpdateAttrRule> GetUserAttrsDefaultList()
        {
            List<UpdateAttrRule> defList = new List<UpdateAttrRule>();
            defList.Add(new UpdateAttrRule() { LdapAttrName = "description", Rule = Resources.UpdatePolicy_decription_default });
            foreach (var attr in Resources.UpdatePolicy_attrs_to_clear.Split(','))
            {
                defList.Add(new UpdateAttrRule() { LdapAttrName = attr, Rule = null});
            }

            return defList;
        }
        /// <summary>
        /// Group defaults are fixed: a description rule from resources and managedBy with a null
        /// Rule.
        /// </summary>
        private List<UpdateAttrRule> GetGroupAttrsDefaultList()
        {
            return new List<UpdateAttrRule>()
            {
                new UpdateAttrRule(){ LdapAttrName = "description", Rule = Resources.UpdatePolicy_decription_default},
                new UpdateAttrRule() {LdapAttrName = "managedBy", Rule = null},
            };
        }
        #endregion

        /// <summary>
        /// Computing the path also creates the folder. If the ProgramData variable is unset or
        /// blank, it returns an empty string and creates nothing. Exceptions from CreateDirectory
        /// propagate to the caller.
        /// </summary>
        public static string GetDataStoreDirectory(string application, string subFolder)
        {
            string strDirectory = string.Empty;
            string commonStorePath = Environment.GetEnvironmentVariable("ProgramData");
            if (!string.IsNullOrWhiteSpace(commonStorePath))
            {
                strDirectory = Path.Combine(commonStorePath, string.Format(RelativePathFormat, application, subFolder));
                if (!Directory.Exists(strDirectory))
                {
                    Directory.CreateDirectory(strDirectory);
                }
            }
            return strDirectory;
        }

        private static string GetDefaultFolder()
        {
            string strCodeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;

            if (strCodeBase.StartsWith(@"file:///"))
                strCodeBase = strCodeBase.Remove(0, 8);

            return Path.GetDirectoryName(strCodeBase);
        }

        /// <summary>
        /// Fills Version, the three policy arrays and the report settings. DeleteAtDate values are
        /// taken from DateTime.Now at construction, so they fall 30 days after the object is built,
        /// not 30 days after it is loaded or saved.
        /// </summary>
        public ToolConfiguration(bool fillWithDefaultPolicy)
        {
            // Stamping the current version lets a saved default pass the version check on the next
            // load.
            Version = ToolConfiguration.CurrentConfigVersion;
            // The undo defaults force a password change at next logon, set the account to never
            // expire and set no new password.
            UndoUserPolicyConfigs = new PolicyConfig[] { new UndoGeneralUserSuspendPolicyConfig() { UserMustChangePwd = true, SetAccountExpiredNever = true, SetNewPassword = false } };
            UserPolicyConfigs = new PolicyConfig[]
            {
                new AttributesUpdatePolicyConfig()
                {
                    // The order of entries here becomes the XML order. UpdateSetPolicyConfig
                    // replaces entries in place, so this order survives updates of existing types.
                    ListAttrsAndRules = GetUserAttrsDefaultList(),
                },
                new MoveObjectPolicyConfig()
                {
                    MoveToOUOption = MoveToOUOptions.KeepInOriginal
                },
                new RemoveFromGroupsPolicyConfig()
                {
                    RemoveFromGroups = true,
                },
                new GeneralUserSuspendPolicyConfig()
                {
                    ResetPasswordOption = ResetPasswordOptionsEnum.SetToTandom,
                    DisableAccount = true,
                    GrantManagerShareAccess = false,
                },
                new SetPrimaryGroupPolicyConfig()
                {
                    SetPrimaryGroup = false,
                    PrimaryGroupSid = null,
                },
                new RetentionPolicyConfig()
                {
                    RetentionOptions = RetentionPolicyEnum.DoNothing,
                    DeleteAfterXDays = 30,
                    DeleteAtDate = new Core.DataTimeWraper(DateTime.Now.AddDays(30))
                }
            };

            // Mirrors the user list but uses GeneralGroupSuspendPolicyConfig and
            // CleanupGroupMembershipPolicyConfig in place of the user-only policies.
            GroupPolicyConfigs = new PolicyConfig[]
            {
                new AttributesUpdatePolicyConfig()
                {
                    ListAttrsAndRules = GetGroupAttrsDefaultList(),
                },
                new MoveObjectPolicyConfig()
                {
                    MoveToOUOption = MoveToOUOptions.KeepInOriginal
                },
                new RemoveFromGroupsPolicyConfig()
                {
                    RemoveFromGroups = true,
                },
                new GeneralGroupSuspendPolicyConfig()
                {
                    ChangeGroupType = true,
                    HideFromGAL = true,
                },
                new CleanupGroupMembershipPolicyConfig()
                {
                    CleanupMembership = true,
                },
                new RetentionPolicyConfig()
                {
                    RetentionOptions = RetentionPolicyEnum.DoNothing,
                    DeleteAfterXDays = 30,
                    DeleteAtDate = new Core.DataTimeWraper(DateTime.Now.AddDays(30))
                }
            };
            SaveReportToAd = true;
            SaveReports = false;
            SaveReportsData = false;
            // Each of these calls creates its folder under ProgramData right away. If ProgramData
            // is unavailable, the folder values are empty strings.
            ReportsFolder = GetDataStoreDirectory(ProductFolder, "SuspendReports");
            ReportsDataFolder = GetDataStoreDirectory(ProductFolder, "SuspendDataReports");
            SaveUndoReportToAd = true;
            SaveUndoReports = false;
            SaveUndoReportsData = false;
            UndoReportsFolder = GetDataStoreDirectory(ProductFolder, "UndoSuspendReports");
            UndoReportsDataFolder = GetDataStoreDirectory(ProductFolder, "UndoSuspendDataReports");
        }

        /// <summary>
        /// Element names are part of the file format. If an element is renamed, files saved earlier
        /// still load, but that value comes back as false or null, because XmlSerializer skips
        /// unknown elements and leaves missing ones at their default.
        /// </summary>
        [XmlElement("saveReportToAd")]
        public bool SaveReportToAd { get; set; }
        [XmlElement("saveReports")]
        public bool SaveReports { get; set; }
        [XmlElement("saveReportsData")]
        public bool SaveReportsData { get; set; }
        [XmlElement("reportsFolder")]
        public string ReportsFolder { get; set; }
        [XmlElement("reportsDataFolder")]
        public string ReportsDataFolder { get; set; }

        [XmlElement("saveUndoReportToAd")]
        public bool SaveUndoReportToAd { get; set; }
        [XmlElement("saveUndoReports")]
        public bool SaveUndoReports { get; set; }
        [XmlElement("saveUndoReportsData")]
        public bool SaveUndoReportsData { get; set; }
        [XmlElement("undoReportsFolder")]
        public string UndoReportsFolder { get; set; }
        [XmlElement("undoReportsDataFolder")]
        public string UndoReportsDataFolder { get; set; }


        /// <summary>
        /// Stored as an attribute on the root element and checked by LoadConfiguration before the
        /// object is accepted.
        /// </summary>
        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// Each XmlArrayItem ties an element name to a concrete subclass, so the element name in
        /// the file decides which type Deserialize creates for that entry.
        /// </summary>
        [XmlArray("UserPolicyConfigurations")]
        [XmlArrayItem("AttributesUpdatePolicy", typeof(AttributesUpdatePolicyConfig))]
        [XmlArrayItem("MoveObjectPolicy", typeof(MoveObjectPolicyConfig))]
        [XmlArrayItem("GroupMembershipPolicy", typeof(RemoveFromGroupsPolicyConfig))]
        [XmlArrayItem("GeneralUserSuspendPolicy", typeof(GeneralUserSuspendPolicyConfig))]
        [XmlArrayItem("SetPrimaryGroupPolicy", typeof(SetPrimaryGroupPolicyConfig))]
        [XmlArrayItem("RetentionPolicy", typeof(RetentionPolicyConfig))]
        public PolicyConfig[] UserPolicyConfigs { get; set; }

        /// <summary>
        /// The undo array declares only the undo-user type, matching what the constructor and
        /// UpdateSetPolicyConfig put into it.
        /// </summary>
        [XmlArray("UserUndoPolicyConfigurations")]
        [XmlArrayItem("UndoGeneralUserSuspendPolicy", typeof(UndoGeneralUserSuspendPolicyConfig))]
        public PolicyConfig[] UndoUserPolicyConfigs { get; set; }

        /// <summary>
        /// Shared policy types keep the same element names as in the user array, and the group-only
        /// types get their own.
        /// </summary>
        [XmlArray("GroupPolicyConfigurations")]
        [XmlArrayItem("AttributesUpdatePolicy", typeof(AttributesUpdatePolicyConfig))]
        [XmlArrayItem("MoveObjectPolicy", typeof(MoveObjectPolicyConfig))]
        [XmlArrayItem("GroupMembershipPolicy", typeof(RemoveFromGroupsPolicyConfig))]
        [XmlArrayItem("GeneralGroupSuspendPolicy", typeof(GeneralGroupSuspendPolicyConfig))]
        [XmlArrayItem("CleanupGroupMembershipPolicy", typeof(CleanupGroupMembershipPolicyConfig))]
        [XmlArrayItem("RetentionPolicy", typeof(RetentionPolicyConfig))]
        public PolicyConfig[] GroupPolicyConfigs { get; set; }

        /// <summary>
        /// An XmlWriter over a StringBuilder would declare utf-16, so that declaration is turned
        /// off and a utf-8 one is prepended by hand to match the file SaveConfiguration writes.
        /// </summary>
        public string ToXML()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings()
            {
                Indent = true,
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = true
            };
            using (XmlWriter xmlWriter = XmlWriter.Create(sb, xmlWriterSettings))
            {
                // Disposing the writer at the end of the using block flushes its output into sb
                // before ToString reads it.
                _serializer.Serialize(xmlWriter, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null string makes StringReader throw. Malformed XML makes Deserialize throw
        /// InvalidOperationException. A root of another type gives null through the as cast.
        /// LoadConfiguration catches or checks each case.
        /// </summary>
        public static ToolConfiguration FromXml(string strXml)
        {
            using (XmlTextReader xmlReader = new XmlTextReader(new StringReader(strXml)))
            {
                return _serializer.Deserialize(xmlReader) as ToolConfiguration;
            }
        }
    }

    /// <summary>
    /// Serializes as, e.g., &lt;UpdateAttrRule ldapName="description"&gt;rule
    /// text&lt;/UpdateAttrRule&gt;, with the name as an attribute and the rule as element text.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("UpdateAttrRule", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class UpdateAttrRule
    {
        [XmlAttribute("ldapName")]
        public string LdapAttrName { get; set; }

        [XmlText()]
        public string Rule { get; set; }
    }

    /// <summary>
    /// The XmlInclude list lets the serializer handle each subclass wherever a value is typed only
    /// as PolicyConfig.
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(AttributesUpdatePolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(MoveObjectPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(RemoveFromGroupsPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(GeneralUserSuspendPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(SetPrimaryGroupPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(GeneralGroupSuspendPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(CleanupGroupMembershipPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(UndoGeneralUserSuspendPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(UndoGeneralGroupSuspendPolicyConfig))]
    [System.Xml.Serialization.XmlInclude(typeof(RetentionPolicyConfig))]
    public abstract class PolicyConfig
    {
        /// <summary>
        /// Returns the key UpdateSetPolicyConfig uses to match entries, so no two subclasses may
        /// return the same string. Each subclass returns the same text as its XmlRoot name.
        /// </summary>
        public abstract string GetConfigType();
    }

    [System.Xml.Serialization.XmlRoot("AttributesUpdatePolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class AttributesUpdatePolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "AttributesUpdatePolicy";
        }

        [System.Xml.Serialization.XmlArray("UpdateAttrRules")]
        public List<UpdateAttrRule> ListAttrsAndRules { get; set; }

        /// <summary>
        /// A missing element deserializes as false; the default constructor never sets this or
        /// ReplaceManager.
        /// </summary>
        [System.Xml.Serialization.XmlElement("HideFromGAL")]
        public bool HideFromGAL { get; set; }

        [System.Xml.Serialization.XmlElement("ReplaceManager")]
        public bool ReplaceManager { get; set; }
    }

    [System.Xml.Serialization.XmlRoot("MoveObjectPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class MoveObjectPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "MoveObjectPolicy";
        }

        [System.Xml.Serialization.XmlElement("Option")]
        public MoveToOUOptions MoveToOUOption { get; set; }

        /// <summary>
        /// Left at Guid.Empty when absent; the default configuration does not set it and uses
        /// KeepInOriginal.
        /// </summary>
        [System.Xml.Serialization.XmlElement("ContainerGuid")]
        public Guid SpecifiedMoveOUObjectGuid { get; set; }
    }

    [System.Xml.Serialization.XmlRoot("GroupMembershipPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class RemoveFromGroupsPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "GroupMembershipPolicy";
        }

        [System.Xml.Serialization.XmlElement("RemoveFromGroups")]
        public bool RemoveFromGroups { get; set; }
    }

    [System.Xml.Serialization.XmlRoot("UndoGeneralUserSuspendPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class UndoGeneralUserSuspendPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "UndoGeneralUserSuspendPolicy";
        }

        [System.Xml.Serialization.XmlElement("UserMustChangePwd")]
        public bool UserMustChangePwd { get; set; }

        [System.Xml.Serialization.XmlElement("SetAccountExpiredNever")]
        public bool SetAccountExpiredNever { get; set; }

        [System.Xml.Serialization.XmlElement("SetNewPassword")]
        public bool SetNewPassword { get; set; }
        /// <summary>
        /// Marked XmlIgnore, so this password is kept only in memory and is never written to the
        /// file.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string SpecifiedPassword { get; set; }

    }

    [System.Xml.Serialization.XmlRoot("UndoGeneralGroupSuspendPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class UndoGeneralGroupSuspendPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "UndoGeneralGroupSuspendPolicy";
        }

    }

    [System.Xml.Serialization.XmlRoot("GeneralUserSuspendPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class GeneralUserSuspendPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "GeneralUserSuspendPolicy";
        }

        [System.Xml.Serialization.XmlElement("DisableAccount")]
        public bool DisableAccount { get; set; }

        [System.Xml.Serialization.XmlElement("PasswordOption")]
        public ResetPasswordOptionsEnum ResetPasswordOption { get; set; }

        /// <summary>
        /// The plain value is never written; only PasswordTo's transformed form reaches the XML.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string SpecifiedPassword { get; set; }

        /// <summary>
        /// The serializer calls the getter on save and the setter on load, so SpecifiedPassword
        /// passes through SimpleCrypt with a fixed key string in both directions. A blank password
        /// is stored as an empty string and read back as an empty string, not null.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Password")]
        public string PasswordTo
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(SpecifiedPassword))
                    return SimpleCrypt.Encrypt(SpecifiedPassword, "key");
                else
                    return string.Empty;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    SpecifiedPassword = string.Empty;
                else
                    SpecifiedPassword = SimpleCrypt.Decrypt(value, "key");
            }
        }

        [System.Xml.Serialization.XmlElement("GrantManagerShareAccess")]
        public bool GrantManagerShareAccess { get; set; }

    }

    [System.Xml.Serialization.XmlRoot("SetPrimaryGroupPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class SetPrimaryGroupPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "SetPrimaryGroupPolicy";
        }

        [System.Xml.Serialization.XmlElement("SetPrimaryGroup")]
        public bool SetPrimaryGroup { get; set; }

        /// <summary>
        /// SecurityIdentifier has no parameterless constructor and cannot go through XmlSerializer,
        /// so PrimaryGroupSidSer carries it as text.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public System.Security.Principal.SecurityIdentifier PrimaryGroupSid { get; set; }

        /// <summary>
        /// Uses the SID's string form, e.g. "S-1-5-32-544". Null stays null in both directions. An
        /// invalid string makes the SecurityIdentifier constructor throw during Deserialize, which
        /// sends LoadConfiguration to the defaults.
        /// </summary>
        [System.Xml.Serialization.XmlElement("sid")]
        public string PrimaryGroupSidSer
        {
            get
            {
                return PrimaryGroupSid == null ? null : PrimaryGroupSid.ToString();
            }
            set
            {
                PrimaryGroupSid = value == null ? null : new System.Security.Principal.SecurityIdentifier(value);
            }
        }
    }

    [System.Xml.Serialization.XmlRoot("GeneralGroupSuspendPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class GeneralGroupSuspendPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "GeneralGroupSuspendPolicy";
        }

        [System.Xml.Serialization.XmlElement("ChangeGroupType")]
        public bool ChangeGroupType { get; set; }

        [System.Xml.Serialization.XmlElement("HideFromGAL")]
        public bool HideFromGAL { get; set; }
    }

    [System.Xml.Serialization.XmlRoot("CleanupGroupMembershipPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class CleanupGroupMembershipPolicyConfig : PolicyConfig
    {
        public override string GetConfigType()
        {
            return "CleanupGroupMembershipPolicy";
        }

        /// <summary>
        /// A missing element deserializes as false, whereas the default constructor sets it to
        /// true.
        /// </summary>
        [System.Xml.Serialization.XmlElement("CleanupMembership")]
        public bool CleanupMembership { get; set; }
    }

    [System.Xml.Serialization.XmlRoot("RetentionPolicy", Namespace = "urn:schemas-com:Cyverex.SuspendTool")]
    public class RetentionPolicyConfig: PolicyConfig
    {
        public override string GetConfigType()
        {
            return "RetentionPolicy";
        }

        [System.Xml.Serialization.XmlElement("RetentionOptions")]
        public RetentionPolicyEnum RetentionOptions { get; set; }
        /// <summary>
        /// Without an XmlElement attribute, the element name is the property name itself; defaults
        /// set it to 30.
        /// </summary>
        public int DeleteAfterXDays { get; set; }
        /// <summary>
        /// Defaults create it from DateTime.Now plus 30 days at construction time.
        /// </summary>
        public Core.DataTimeWraper DeleteAtDate { get; set; }
    }
}
