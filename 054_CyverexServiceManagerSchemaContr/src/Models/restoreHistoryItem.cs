namespace Cyverex.ServiceManager.Schema.Contracts.Models;

using System;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;

/// <summary>
/// Identity history.
/// </summary>
public class restoreHistoryItem : entity
{
    /// <summary>
    /// Gets or sets the day and time that the relationship was created.
    /// </summary>
    [Attributes.System]
    [Attributes.Required]
    [Attributes.DefaultSet]
    [Attributes.Generated(Option = Attributes.GeneratedOption.Insert)]
    [Attributes.DisplayName("Created date")]
    public DateTime createdDateTime
    {
        // Generated on insert only, so a value set by a caller after creation is not expected to
        // persist as the creation time.
        get => GetMember<DateTime>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the day and time that the relationship was last modified.
    /// </summary>
    [Attributes.System]
    [Attributes.Required]
    [Attributes.DefaultSet]
    [Attributes.Generated(Option = Attributes.GeneratedOption.Insert | Attributes.GeneratedOption.Update)]
    [Attributes.DisplayName("Modified date")]
    public DateTime lastModifiedDateTime
    {
        // Generated on both insert and update, so it equals createdDateTime right after insert and
        // moves forward on every later write.
        get => GetMember<DateTime>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the last audit trail record identifier.
    /// </summary>
    [Attributes.System]
    [Attributes.DefaultSet]
    [Attributes.Required]
    [Attributes.DisplayName("Last State Identifier")]
    public string lastStateId
    {
        // Required and System, so every history record must point at an audit trail state.
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the change action type.
    /// </summary>
    [Attributes.System]
    [Attributes.Required]
    [Attributes.DefaultSet]
    public objectChangeType changeType
    {
        get => GetMember<objectChangeType>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the identity type.
    /// </summary>
    [Attributes.System]
    [Attributes.Required]
    [Attributes.DefaultSet]
    [Attributes.DisplayName("Object Type")]
    public string nestedType
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets a collection of modified properties.
    /// </summary>
    [Attributes.System]
    [Attributes.DefaultSet]
    public string[] modifiedProperties
    {
        // Null when nothing was recorded as modified; the history text in ToString relies on the
        // extension to join it.
        get => GetMember<string[]>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the job which has created this history.
    /// </summary>
    [Attributes.System]
    [Attributes.DefaultSet]
    public string jobId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the indexed database record identifier.
    /// </summary>
    [Attributes.System]
    [Attributes.DefaultSet]
    public string recordId
    {
        get => GetMember<string>();
        set => SetMember(value);
    }

    /// <summary>
    /// Gets or sets the nested object kind.
    /// </summary>
    [Attributes.System]
    public int kind
    {
        // Marked System but not DefaultSet, so it is likely left out of the default property set
        // unlike the other history fields.
        get => GetMember<int>();
        set => SetMember(value);
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        // objectName and originalId are not declared here, so they come from entity; modified
        // properties are joined by an extension method.
        return $"Time:{createdDateTime} Name: {objectName} ObjType: {nestedType} Type: {changeType} ObjId: {originalId} Props: {this.GetJoinedModifiedProps()}";
    }
}
