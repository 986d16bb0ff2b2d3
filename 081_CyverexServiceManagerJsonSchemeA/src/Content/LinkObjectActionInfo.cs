/*
 * Specializes ActionInfo for linking objects, adding confirmation text, a parameters flag and a
 * query picker to the inherited action fields.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content
{
    /// <summary>
    /// hasParameters and picker are not passed to the base constructor, so they exist only as this
    /// record's own properties.
    /// </summary>
    public record LinkObjectActionInfo(string Name, string FullName, string DisplayName, string Icon, bool? Multiselect, string ConfirmationText, bool? hasParameters, QueryPickerAnnotation picker) 
        : ActionInfo(Name, FullName, DisplayName, Icon, ConfirmationText, null, null, null, null, null, null, null, null, null, null, null, Multiselect, null, null, null);
}
