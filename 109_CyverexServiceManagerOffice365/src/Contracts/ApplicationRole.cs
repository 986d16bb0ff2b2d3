/*
 * Plain mutable data holder for one application role, carrying its allowed member types, display
 * texts, identifier, enabled flag, origin and value.
 */
namespace Cyverex.ServiceManager.Office365.Contracts;

public class ApplicationRole
{
    public IEnumerable<string> AllowedMemberTypes { get; set; }
    public string Description { get; set; }
    public string DisplayName { get; set; }
    public Guid Id { get; set; }
    public bool Enabled { get; set; }
    public string Origin { get; set; }
    public string Value { get; set; }
}
