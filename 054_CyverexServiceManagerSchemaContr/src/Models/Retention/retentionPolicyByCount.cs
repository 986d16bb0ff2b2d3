using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

/// <summary>
/// Count-based retention policy. It holds the name of a property to order by and a count, shown as
/// "Number of records to keep".
/// </summary>
public class retentionPolicyByCount : retentionPolicy
{
    public retentionPolicyByCount()
    {
        objectType = "cyverex.graph.retentionPolicyByCount";
    }

    /// <summary>
    /// This is the name of a property, stored as a string, and it is marked Required.
    /// </summary>
    [DisplayName("Order By")]
    [Required]
    public string orderProperty
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    [DisplayName("Number of records to keep")]
    [Required]
    public int objectCount
    {
        get => GetMember<int>();
        set => this.SetMember(value);
    }
}
