using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Reporting;

/// <summary>
/// Report file with format, export state, owner and the job that produced it.
/// </summary>
public class report : fileMediaObject
{
    public report()
    {
        // Derived report constructors run after this and overwrite the tag.
        this.SetObjectType("cyverex.graph.report");
    }

    [System]
    [DefaultSet]
    public reportFileFormat format
    {
        get => GetMember<reportFileFormat>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="report"/> exported.
    /// </summary>
    /// <value>
    ///   <c>true</c> if exported; otherwise, <c>false</c>.
    /// </value>
    public bool exported
    {
        get => GetMember<bool>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Owner of the report
    /// </summary>
    /// <value>
    /// Stores the owner id
    /// </value>
    public string ownerId
    {
        get => this.GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Gets or sets the job.
    /// </summary>
    /// <value>
    /// The job.
    /// </value>
    public job job
    {
        get => GetMember<job>();
        set => this.SetMember(value);
    }

    /// <inheritdoc />
    public override string ToString() =>
            $"Time:{createdDateTime} Name: {objectName} Size: {size} Path: {path}";
}
