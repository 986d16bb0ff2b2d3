/*
 * Stored filter: id, filter text, name, update time and built-in flag.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Lists;
public class FilterInfo
{
    public string Id { get; set; }
    public string Filter { get; set; }
    public string Name { get; set; }
    public string UpdateTime { get; set; }
    public bool? BuiltIn { get; set; }
}
