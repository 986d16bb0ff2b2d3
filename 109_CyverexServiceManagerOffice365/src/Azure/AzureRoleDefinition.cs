/*
 * Role definition as read from the Azure API: the shared id, type and name plus its role name,
 * description, assignable scopes, permissions and audit fields.
 */
using System;

namespace Cyverex.ServiceManager.Office365.Azure
{
    public class AzureRoleDefinition : AzureEntity
    {
        public Properties properties { get; set; }

        public class Properties
        {
            public string roleName { get; set; }
            public string type { get; set; }
            public string description { get; set; }
            public string[] assignableScopes { get; set; }
            public AzurePermission[] permissions { get; set; }
            public DateTimeOffset? createdOn { get; set; }
            public DateTimeOffset? updatedOn { get; set; }
            public string createdBy { get; set; }
            public string updatedBy { get; set; }
        }
    }
}
