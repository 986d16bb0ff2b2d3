/*
 * Retention policy with a property to order by, a property to group by and a count, shown as
 * "Minimum records to keep".
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

public class retentionPolicyByObject : retentionPolicy
{
    public retentionPolicyByObject()
    {
        objectType = "cyverex.graph.retentionPolicyByObject";
    }

    [DisplayName("Order By")]
    [Required]
    public string orderProperty
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// Like orderProperty, this holds a property name as a string and is marked Required.
    /// </summary>
    [DisplayName("Group By")]
    [Required]
    public string groupProperty
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// This is marked Required; since it is an int, an unset value reads as 0.
    /// </summary>
    [DisplayName("Minimum records to keep")]
    [Required]
    public int objectCount
    {
        get => GetMember<int>();
        set => this.SetMember(value);
    }
}
