/*
 * Immutable record describing one action: its names and display text, icon, confirmation text,
 * dependency settings, group, custom view, grid and selection flags, ordering and the form it
 * uses.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

/// <summary>
/// The flags and Order are nullable, so each can hold no value, which is distinct from false or
/// zero.
/// </summary>
public record ActionInfo(
    string Name,
    string FullName,
    string DisplayName,
    string Icon,
    string ConfirmationText,
    string DependsOn,
    string DependsOnSQ,
    string GroupName,
    string CustomView,
    bool? DependsOnSelection,
    bool? HideFromGrid,
    long? Order,
    bool? HasParameters,
    bool? IsFunction,
    bool? HideConfirmation,
    bool? IsStream,
    bool? Multiselect,
    bool? Checkable,
    bool? ShowResult,
    ActionFormInfo ActionForm
);
