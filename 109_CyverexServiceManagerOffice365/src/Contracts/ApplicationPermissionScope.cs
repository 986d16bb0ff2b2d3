/*
 * Plain mutable data holder for one permission scope exposed by an application, carrying its user
 * and admin consent texts, enabled flag, value and type.
 */
namespace Cyverex.ServiceManager.Office365.Contracts;

public class ApplicationPermissionScope
{
    public Guid Id { get; set; }
    public string UserConsentDisplayName { get; set; }
    public string UserConsentDescription { get; set; }
    public string AdminConsentDisplayName { get; set; }
    public string AdminConsentDescription { get; set; }
    public bool Enabled { get; set; }
    public string Value { get; set; }
    public string Type { get; set; }
}
