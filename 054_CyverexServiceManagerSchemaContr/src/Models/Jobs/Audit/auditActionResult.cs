/*
 * Declares the audit action result, an actionResult subclass with no members of its own beyond its
 * type string.
 */
#nullable disable
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Audit
{
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Microsoft.OData.Edm;
public class auditActionResult: actionResult
{
// Constructors
   public auditActionResult()
   {
    this.objectType = "cyverex.graph.auditActionResult";

   }

// Properties
}
}
