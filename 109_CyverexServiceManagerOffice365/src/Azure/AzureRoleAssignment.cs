/*
 * Role assignment as read from and sent to the Azure API: the shared id, type and name plus
 * properties that tie a principal to a role definition at a scope.
 */
using System;

namespace Cyverex.ServiceManager.Office365.Azure
{
    public class AzureRoleAssignment : AzureEntity
    {
        public Properties properties { get; set; }

        public class Properties
        {
            public string roleDefinitionId { get; set; }
            public string principalId { get; set; }
            public string principalType { get; set; }
            public string scope { get; set; }
            public string condition { get; set; }
            public string conditionVersion { get; set; }
            public string delegatedManagedIdentityResourceId { get; set; }
            public string description { get; set; }
            /// <summary>
            /// Null when the timestamp is absent from the JSON.
            /// </summary>
            public DateTimeOffset? createdOn { get; set; }
            public DateTimeOffset? updatedOn { get; set; }
            public string createdBy { get; set; }
            public string updatedBy { get; set; }
        }
    }
}
