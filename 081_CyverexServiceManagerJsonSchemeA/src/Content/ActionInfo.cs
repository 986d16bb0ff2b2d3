/*
 * Immutable settings for one action; the nullable flags and Order let an unset value stay distinct
 * from false or zero.
 */
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Content
{
    /// <summary>
    /// Being a positional record, two instances are equal only when every parameter value is equal.
    /// </summary>
    public record ActionInfo(
        string Name,
        string FullName,
        string DisplayName,
        string Icon,
        string DependsOn,
        string DependsOnSQ,
        string GroupName,
        string CustomView,
        bool? HideFromGrid,
        long? Order,
        bool? HasParameters,
        bool? IsFunction,
        bool? HideConfirmation,
        bool? IsStream,
        bool? Multiselect,
        bool? Checkable,
        bool? ShowResult,
        ActionFormInfo ActionForm);
}
