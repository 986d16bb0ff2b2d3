/*
 * Time-based retention policy. It holds a property to order by and a number of days, shown as
 * "Retain records for the specified number of days".
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Retention;

public class retentionPolicyByTime : retentionPolicy
{
    public retentionPolicyByTime()
    {
        objectType = "cyverex.graph.retentionPolicyByTime";
    }

    [DisplayName("Order By")]
    [Required]
    public string orderProperty
    {
        get => GetMember<string>();
        set => this.SetMember(value);
    }

    /// <summary>
    /// This is marked Required; since it is an int, an unset value reads as 0.
    /// </summary>
    [DisplayName("Retain records for the specified number of days")]
    [Required]
    public int days
    {
        get => GetMember<int>();
        set => this.SetMember(value);
    }
}
