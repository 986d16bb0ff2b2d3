namespace Cyverex.ServiceManager.Audit.Contracts.Unified
{
    /// <summary>
    /// Type of user that performed the operation, as sent in the unified audit record.
    /// </summary>
    public enum UserType
    {
        Regular = 0,
        Reserved = 1,
        Admin = 2,
        DcAdmin = 3,
        System = 4,
        Application = 5,
        ServicePrincipal = 6,
        CustomPolicy = 7,
        SystemPolicy = 8
    }

    /// <summary>
    /// Whether the event was created by a hosted (online) service or an on-premises server.
    /// </summary>
    public enum AuditLogScope
    {
        Online = 0,
        Onprem = 1
    }

    /// <summary>
    /// Kind of directory event in the unified log.
    /// </summary>
    public enum AzureActiveDirectoryEventType
    {
        AccountLogon = 0,
        AzureApplicationAuditEvent = 1
    }

    /// <summary>
    /// Tells how to read the ID of an actor or target of a directory event.
    /// </summary>
    public enum IdentityType
    {
        Claim,
        Name,
        Other,
        PUID,
        SPN,
        UPN
    }

    /// <summary>
    /// Kind of SharePoint object that was accessed or modified.
    /// </summary>
    public enum ItemType
    {
        Invalid = 0,
        File = 1,
        Folder = 5,
        Web = 6,
        Site = 7,
        Tenant = 8,
        DocumentLibrary = 9,
        Page = 11
    }

    /// <summary>
    /// Kind of add-on changed in a Teams event.
    /// </summary>
    public enum AddOnType
    {
        Bot = 1,
        Connector = 2,
        Tab = 3
    }

    /// <summary>
    /// Role of a member in a Teams record.
    /// </summary>
    public enum MemberRoleType
    {
        Member = 1,
        Owner = 2,
        Guest = 3
    }

    /// <summary>
    /// Whether a SharePoint event came from a user in the browser or from an application.
    /// </summary>
    public enum EventSource
    {
        SharePoint = 0,
        ObjectModel = 1
    }
}
