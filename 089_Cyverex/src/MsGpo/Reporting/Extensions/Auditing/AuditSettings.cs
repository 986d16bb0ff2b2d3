/*
 * Reads a GPO's audit policy from the audit.csv file under its sysvol folder and exposes it as
 * XML-serializable arrays of subcategory settings and global SACLs. Initialize stores the logger
 * and calls InitializeGPO, which builds the file path and hands parsing to the audit policy
 * snap-in's Policy object. Configured subcategories become AuditSetting entries, and configured
 * file and registry global SACL nodes become GlobalSaclSetting entries, each holding a
 * SecurityDescriptor built for the matching object type. A parsing failure is logged and rethrown
 * as a ReportingDataException.
 */
using log4net;
using MsGpo.AuditPolicy.SnapIn;
using MsGpo.Reporting.Extensions.Auditing;
using MsGpo.Reporting.Security;
using MsGpo.Reporting.Settings.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.Auditing
{
    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Auditing")]
    [XmlRoot(IsNullable = false, Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Auditing")]
    public class AuditSettings : GPOExtension
    {
        #region Xml Serialization Properties
        [XmlElement("AuditSetting")]
        public AuditSetting[] AuditSetting { get; set; }

        [XmlElement("GlobalSaclSetting")]
        public GlobalSaclSetting[] GlobalSaclSetting { get; set; }
        #endregion Xml Serialization Properties

        #region ISettingBuilder Members
        private ILog Logger { get; set; }

        /// <summary>
        /// A null context returns before the logger is stored, so Logger stays unset; the logger
        /// must be assigned before InitializeGPO because every path through it writes to Logger.
        /// </summary>
        public override void Initialize(dynamic context, ILog logger)
        {
            if (context == null)
            {
                return;
            }
            this.Logger = logger;
            this.InitializeGPO(context);
        }
        #endregion ISettingBuilder Members

        /// <summary>
        /// Reads the GPO's audit settings from the audit file in its sysvol folder.
        /// </summary>
        /// <param name="context"></param>
        private void InitializeGPO(dynamic context)
        {
            // The subpath begins with a backslash and is appended by plain concatenation, so the
            // sysvol path is used as given, with no separator added.
            string auditFilePath = GetSysvolPath(context) + Constants.SysvolAuditFileSubpath;
            // A missing audit file is not an error: the two arrays are left as they were, so an
            // instance that was never filled keeps null arrays and serializes no AuditSetting or
            // GlobalSaclSetting elements.
            if (!File.Exists(auditFilePath))
            {
                Logger.Info($"{this.GetType()} {MethodBase.GetCurrentMethod()} GPO found with no audit settings file present");
                return;
            }

            try
            {
                List<AuditSetting> convertedAuditSettingList = null;
                List<GlobalSaclSetting> convertedGlobalSaclSettingList = null;
                // The lists come back through ref parameters that are assigned only at the end of
                // a successful conversion, so the properties are replaced only after the whole
                // file has parsed.
                this.ConvertCsvFileToAuditSettings(auditFilePath, ref convertedAuditSettingList, ref convertedGlobalSaclSettingList, GetServerName(context));
                this.AuditSetting = convertedAuditSettingList.ToArray();
                this.GlobalSaclSetting = convertedGlobalSaclSettingList.ToArray();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // The original exception is kept as the inner exception, and the message is a
                // resource key plus the path of the file that failed.
                throw new ReportingDataException("Errors.Extensions.Auditing.CorruptAuditFile", auditFilePath, null, ex);
            }
        }

        #region Serialization Helper Methods
        private void ConvertCsvFileToAuditSettings(string auditFilePath, ref List<AuditSetting> convertedAuditSettingList, ref List<GlobalSaclSetting> convertedGlobalSaclSettingList, string server)
        {
            Logger.Info($"{this.GetType()} {MethodBase.GetCurrentMethod()} Audit settings file path is: {auditFilePath}");
            Policy auditPolicySnapinPolicyObject = new Policy();
            // The data model is loaded from the audit registry location before ReadSettings reads
            // the CSV into it.
            auditPolicySnapinPolicyObject.LoadDataModel(Constants.AuditRegistryLocation);
            auditPolicySnapinPolicyObject.ReadSettings(auditFilePath);

            // The capacities only presize the lists; they do not cap how many entries can be
            // added.
            List<AuditSetting> auditSettingList = new List<AuditSetting>(Constants.AuditSettingListCapacity);
            List<GlobalSaclSetting> globalSaclSettingList = new List<GlobalSaclSetting>(Constants.GlobalSaclSettingListCapacity);

            foreach (CategoryDataModelNode categoryNode in auditPolicySnapinPolicyObject.SystemPolicyNode)
            {
                foreach (SubcategoryDataModelNode subcategoryNode in categoryNode.SubCategories)
                {
                    // Subcategories left at NotConfigured produce no entry, so the result can be
                    // empty even when the file exists.
                    if (subcategoryNode.SettingValue == MsGpo.AuditPolicy.SnapIn.AuditSettings.NotConfigured)
                    {
                        // Not configured subcategoryNodes are filtered from the list
                        continue;
                    }

                    // The setting value is stored as its raw numeric enum value, cast to uint.
                    AuditSetting auditSetting = new AuditSetting(Constants.SystemPolicyTarget, subcategoryNode.DisplayName, subcategoryNode.SubCategoryGuid, (uint)subcategoryNode.SettingValue);
                    auditSettingList.Add(auditSetting);
                }
            }
            Logger.Debug($"{this.GetType()} {MethodBase.GetCurrentMethod()} Successfully parsed the audit settings file. Total number of subcategories: {auditSettingList.Count}");

            // Index 0 holds the file SACL node and index 1 the registry node; a null or
            // unconfigured node is skipped, so the list ends with zero, one or two entries.
            AuditSettingDataModelNode fileGlobalSaclNode = auditPolicySnapinPolicyObject.GlobalSaclNodes[0]; // 0 for file, 1 for registry
            if (fileGlobalSaclNode != null && fileGlobalSaclNode.IsConfigured)
            {
                GlobalSaclSetting globalSaclSetting = new GlobalSaclSetting(GlobalSaclType.File, fileGlobalSaclNode.SaclValue, server);
                globalSaclSettingList.Add(globalSaclSetting);
                Logger.Debug($"{this.GetType()} {MethodBase.GetCurrentMethod()} Successfully added file global sacl: {fileGlobalSaclNode.SaclValue}");
            }

            AuditSettingDataModelNode registryGlobalSaclNode = auditPolicySnapinPolicyObject.GlobalSaclNodes[1]; // 0 for file, 1 for registry
            if (registryGlobalSaclNode != null && registryGlobalSaclNode.IsConfigured)
            {
                GlobalSaclSetting globalSaclSetting = new GlobalSaclSetting(GlobalSaclType.Registry, registryGlobalSaclNode.SaclValue, server);
                globalSaclSettingList.Add(globalSaclSetting);
                Logger.Debug($"{this.GetType()} {MethodBase.GetCurrentMethod()} Successfully added registry global sacl: {registryGlobalSaclNode.SaclValue}");
            }
            convertedAuditSettingList = auditSettingList;
            convertedGlobalSaclSettingList = globalSaclSettingList;
        }
        #endregion Serialization Helper Methods
    }

    internal sealed class Constants
    {
        public static string[] AuditValueResourceStrings = new string[] {
            "Settings.Windows.Security.Auditing.AuditValue.NoAuditing",
            "Settings.Windows.Security.Auditing.AuditValue.Success",
            "Settings.Windows.Security.Auditing.AuditValue.Failure",
            "Settings.Windows.Security.Auditing.AuditValue.SuccessAndFailure",
            "Settings.Windows.Security.Auditing.AuditValue.NotConfigured" };
        public const string AuditRegistryLocation = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Audit\\SystemPolicy";
        public const string SystemPolicyTarget = "System";
        public const string SysvolAuditFileSubpath = "\\Microsoft\\Windows NT\\Audit\\audit.csv";
        public const int AuditSettingListCapacity = 65;
        public const int GlobalSaclSettingListCapacity = 2;
        public const string AuditRSoPSubcategorySettingWmiClassName = "RSOP_SubcategorySystemAuditSetting";
        public const string AuditRSoPGlobalSaclSettingWmiClassName = "RSOP_GlobalSaclSetting";
        public const string FileGlobalSaclName = "FileGlobalSacl";
        public const string RegistryGlobalSaclName = "RegistryGlobalSacl";
    }

    [XmlType(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Auditing")]
    public class GlobalSaclSetting : PolicySetting
    {
        #region Xml Serialization Properties
        public GlobalSaclType GlobalSaclType { get; set; }
        public SecurityDescriptor SecurityDescriptor { get; set; }
        #endregion Xml Serialization Properties

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create instances when it
        /// deserializes.
        /// </summary>
        public GlobalSaclSetting()
        {
        }

        /// <summary>
        /// Used while parsing; the snap-in's SACL string and the server name go straight to
        /// InitializeGlobalSacl.
        /// </summary>
        public GlobalSaclSetting(GlobalSaclType globalSaclType, string saclValue, string server)
        {
            this.InitializeGlobalSacl(globalSaclType, saclValue, server);
        }

        private void InitializeGlobalSacl(GlobalSaclType globalSaclType, string saclValue, string server)
        {
            // When called during parsing, this exception is caught in InitializeGPO and rethrown
            // as a ReportingDataException.
            if (saclValue == null)
            {
                throw new ArgumentNullException("saclValue");
            }
            this.GlobalSaclType = globalSaclType;
            // File is the default, so a GlobalSaclType that matches neither case builds a file
            // descriptor.
            ObjectType type = MsGpo.Reporting.Security.ObjectType.File;
            switch (globalSaclType)
            {
                case GlobalSaclType.File:
                    type = ObjectType.File;
                    break;

                case GlobalSaclType.Registry:
                    type = ObjectType.Registry;
                    break;
            }
            // The descriptor is built from the SACL string for the chosen object type and the
            // given server.
            this.SecurityDescriptor = new SecurityDescriptor(type, saclValue, server);
        }
    }
}
