/*
 * Holds two property-name arrays and a location, all settable by callers.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Models
{
    public interface ITemplateContext
    {
        string[] PropertiesToMatch { get; set; }
        string[] PreservedProperties { get; set; }
        string Location { get; set; }
    }
}
