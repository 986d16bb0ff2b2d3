namespace Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

/// <summary>
/// Represents the annotation for linked types.
/// </summary>
public class LinkAnnotation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LinkAnnotation"/> class.
    /// </summary>
    /// <param name="complexRecord">The complex record.</param>
    public LinkAnnotation(GraphObject complexRecord)
    {
        // Both values are read by fixed member names, so a renamed key yields null rather than an
        // error.
        Name = complexRecord.Get<string>("Name");
        // LinkedTypes stays null, not empty, when the record has no such member.
        LinkedTypes = complexRecord.Get<IEnumerable<string>>("LinkedTypes")?.ToArray();
    }

    public string Name { get; }

    public string[] LinkedTypes { get; }
}
