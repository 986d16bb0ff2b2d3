namespace Cyverex.PolicyManager.Common.Model
{
/// <summary>
/// Represents enabled or disabled application statues as reported by ServicePrincipal
/// </summary>
public class ServicePrincipalAppStatus
{
    /// <summary>
    /// Gets or sets the ID of a Service Principal application.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the name of a Service Principal application.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the scope of a Service Principal application.
    /// </summary>
    public string Scope { get; set; }

    /// <summary>
    /// Gets or sets the status of a Service Principal application.
    /// </summary>
    public SpAppStatus Status { get; set; }
}
}
