/*
 * Adds reconciliation settings to the log collection settings: a switch plus a period and a window
 * held as plain integers. It is the base of the Azure AD, Exchange Online and Microsoft 365
 * collection actions.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class cloudLogCollectionActionConfig: logCollectionActionConfig
{
// Constructors
   public cloudLogCollectionActionConfig()
   {
    // Subclasses overwrite this type string in their own constructors, which run after this one,
    // so it stays only on a direct instance of this class.
    this.objectType = "cyverex.graph.cloudLogCollectionActionConfig";

   }

// Properties
     /// <summary>
         /// Sets/gets the performReconciliation
         /// </summary>
      public  bool performReconciliation 
      {
           get
           {
               return this.GetMember<bool > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the reconciliationPeriod
         /// </summary>
      public  int reconciliationPeriod 
      {
           get
           {
               return this.GetMember<int > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
     /// <summary>
         /// Sets/gets the reconciliationWindow
         /// </summary>
      public  int reconciliationWindow 
      {
           get
           {
               return this.GetMember<int > ( );
           }
           set
           {
               this.SetMember(value );
           }
      }
}
}
