/*
 * Configures collection of Azure AD audit logs by adding a list of audit log sources to the
 * reconciliation settings of cloudLogCollectionActionConfig.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
[DisplayName("Azure AD Audit Log Collection")]
public class azureAuditLogCollectionAction: cloudLogCollectionActionConfig
{
// Constructors
   public azureAuditLogCollectionAction()
   {
    // Runs after both base constructors, so this type string replaces the two they set.
    this.objectType = "cyverex.graph.azureAuditLogCollectionAction";

   }

// Properties
     /// <summary>
         /// Sets/gets the auditLogSources
         /// </summary>
      public  string[] auditLogSources 
      {
           get
           {
               return this.GetMember<string[] > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
