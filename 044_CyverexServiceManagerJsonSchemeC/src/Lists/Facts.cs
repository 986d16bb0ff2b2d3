using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Lists;

/// <summary>
/// List of name and value pairs.
/// </summary>
public class Facts : UIItem
{
    /// <summary>
    /// Either a Url to load from or inline Items may be supplied. Nothing here enforces one of
    /// them.
    /// </summary>
    public string? Url { get; set; }
    public Fact[]? Items { get; set; }
}
