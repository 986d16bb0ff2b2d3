namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// Represents the record type in the audit log.
    /// </summary>
    public enum AuditLogRecordType
    {
        /// <summary> This record type is updated for additional events in the audit log. </summary>     
        None = 0,
        /// <summary> This member is internal only. This record type is generated for events that occur in the Exchange admin audit log, for example, when an administrator makes a configuration change to Exchange. </summary>     
        ExchangeAdmin = 1,
        /// <summary> This member is internal only. This record type is generated for events that occur in the Exchange mailbox audit log. This log tracks when content in Exchange mailboxes was accessed and by whom. </summary>     
        ExchangeItem = 2,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        ExchangeItemGroup = 3,
        /// <summary> This member is internal only. This record type is generated for events that occur in SharePoint. </summary>     
        SharePoint = 4,
        /// <summary> This member is internal only. This record type is generated for events that occur in SharePoint or OneDrive for Business. </summary>     
        SharePointFileOperation = 6,
        /// <summary> This member is internal only. This record type is generated for events that occur in Azure Active Directory (Azure AD). This includes activities performed by Azure AD Connect. </summary>     
        AzureActiveDirectory = 8,
        /// <summary> This member is internal only. This record type is generated for events that occur when a user account signs in to Exchange or SharePoint or to a user account signs on to Windows and logs on to a computer that's joined to an Azure AD domain. </summary>     
        AzureActiveDirectoryAccountLogon = 9,
        /// <summary> This member is internal only. This record type is generated for events that occur when an administrator uses cmdlets to make configuration changes in a cloud-based service. </summary>     
        DataCenterSecurityCmdlet = 10,
        /// <summary> This member is internal only. This record type is generated for Data Loss Prevention (DLP) policy matches on content that's stored in SharePoint. </summary>     
        ComplianceDLPSharePoint = 11,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        Sway = 12,
        /// <summary> This member is internal only. This record type is generated for DLP policy matches on content in Exchange. </summary>     
        ComplianceDLPExchange = 13,
        /// <summary> This member is internal only. This record type is generated for events that occur when a document in a SharePoint site is accessed or when sharing permissions for documents in a site (or a change in sharing permissions for a document) are changed. </summary>     
        SharePointSharingOperation = 14,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        AzureActiveDirectoryStsLogon = 15,
        /// <summary> This member is internal only. This record type is generated for events that occur when cmdlets are used to modify or query security and compliance settings in the Security and Compliance Center. </summary>     
        SecurityComplianceCenterEOPCmdlet = 18,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        PowerBIAudit = 20,
        /// <summary> This member is internal only. This record type is reserved for future use. </summary>     
        CRM = 21,
        /// <summary> This member is internal only. This record type is reserved for future use. </summary>     
        Yammer = 22,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        SkypeForBusinessCmdlets = 23,
        /// <summary> This member is internal only. This record type is generated for events that occur when content searches are performed in Exchange mailboxes, the Exchange In-Place Hold mailbox, Skype for Business conversation histories, SharePoint sites, or OneDrive for Business sites. </summary>     
        Discovery = 24,
        /// <summary> This member is internal only. This record type is generated for events that occur when activities are performed in Microsoft Teams. </summary>     
        MicrosoftTeams = 25,
        /// <summary> This member is internal only. This record type is generated for threat investigation and response events in Office 365 Threat Intelligence. </summary>     
        ThreatIntelligence = 28,
        /// <summary> This member is internal only. This record type is reserved for future use. </summary>     
        MailSubmission = 29,
        /// <summary> This member is internal only. This record type is generated for events that occur in Microsoft Flow. </summary>     
        MicrosoftFlow = 30,
        /// <summary> This member is TDB. </summary>     
        AeD = 31,
        /// <summary> This member is reserved for future use. </summary>     
        MicrosoftStream = 32,
        /// <summary> This member is internal only. This record type is generated for classification match events that occur in Exchange. </summary>     
        ComplianceDLPSharePointClassification = 33,
        /// <summary> This member is internal only. This record type is generated for events that occur in Microsoft Project Online. </summary>     
        Project = 35,
        /// <summary> This member is internal only. This record type is generated for events that occur when SharePoint lists are accessed. </summary>     
        SharePointListOperation = 36,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        DataGovernance = 38,
        /// <summary> This member is internal only. This record type is generated for events that occur when alerts are created or modified in the Alerts page of the Security and Compliance Center or when automated eDiscovery actions are taken. </summary>     
        SecurityComplianceAlerts = 40,
        /// <summary> This member is internal only. This record type is generated for user clicks on links in, or the detonation of attachments in, messages that were sent using Exchange Online or SharePoint Online. The detonation of attachments determines whether additional threats are contained in messages (such as malware that's deployed when a malicious file is opened). </summary>     
        ThreatIntelligenceUrl = 41,
        /// <summary> This member is internal only. This record type is generated for events that occur when access to Compliance Manager features in the Security and Compliance Center is modified. </summary>     
        SecurityComplianceInsights = 42,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        WorkplaceAnalytics = 44,
        /// <summary> This member is internal only. This record type is generated for triggered events that occur based on events in Power Apps. </summary>     
        PowerAppsApp = 45,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        ThreatIntelligenceAtpContent = 47,
        /// <summary> This member is reserved for future use. </summary>     
        TeamsHealthcare = 49,
        /// <summary> This member is internal only. This record type is reserved for future use. </summary>     
        DataInsightsRestApiAudit = 52,
        /// <summary> This member is internal only. This record type is generated for events that occur when a list item in a SharePoint list is accessed. </summary>     
        SharePointListItemOperation = 54,
        /// <summary> This member is internal only. This record type is reserved for future use. </summary>     
        SharePointContentTypeOperation = 55,
        /// <summary> This member is internal only. This record type is reserved for future use. </summary>     
        SharePointFieldOperation = 56,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        TeamsAdminUndoc = 57,
        /// <summary> This member is internal only. This record type is no longer used. </summary>     
        AirInvestigation = 64,
        /// <summary> This member is internal only. This record type is generated for admin submission events that occur in the Submissions portal of the Microsoft 365 Defender portal. These events include when an admin submits email messages, URLs, or attachments to Microsoft for analysis. These events can also occur when an admin can release or delete messages in quarantine. </summary>     
        Quarantine = 65,
        /// <summary> This member is reserved for future use. </summary>     
        MicrosoftForms = 66,
        /// <summary> This member is internal only. This record type is generated for the following activities performed in Azure Active Directory: User/group management, changes to company settings, domain federation, include the setting up of Azure AD Privileged Identity Management. </summary>     
        AzureActiveDirectoryNative = 1000,
        /// <summary> This member is internal only. This record type is generated for organizational configuration changes in Active Directory. </summary>     
        ActiveDirectory = 2000,
        /// <summary> Administrative operations events on the LMT (Live Migration Tool) for Skype for Business. This record type is no longer used. </summary>     
        AdminChangeHistory = 3000,
    }
}
