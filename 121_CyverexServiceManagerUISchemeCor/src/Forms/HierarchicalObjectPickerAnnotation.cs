/*
 * Field annotation that carries a QueryPickerAnnotation for hierarchical object picking. The
 * annotation is set only at construction.
 */
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.UIScheme.Core.Forms;

public class HierarchicalObjectPickerAnnotation : FormFieldAnnotation
{
    public QueryPickerAnnotation PickerAnnotation { get; init; }

}
