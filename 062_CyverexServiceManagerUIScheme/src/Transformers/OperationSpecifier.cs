/*
 * Holds the settings that describe how one Operation is shown and arranged, all as plain settable
 * properties except Footer, which can only be set when the object is initialized. No member has
 * any logic.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
using Cyverex.ServiceManager.UIScheme.Core.Forms;

namespace Cyverex.ServiceManager.UIScheme.Transformers
{
   public class OperationSpecifier
   {
      public Operation Operation { get; set; }
      public long Order { get; set; }
      public string? DisplayName { get; set; }
      public string? Title { get; set; }
      public string? Description { get; set; }
      public string? DependsOn { get; set; }
      public bool HideFromGrid { get; set; }
      public string? Icon { get; set; }
      public OperationParamAnnotation[]? ParameterAnnotations { get; set; }
      public FormFooter Footer { get; init; }
      public string? GroupName { get; set; }
   }
}
