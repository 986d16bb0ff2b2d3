/*
 * Looks up display names for an object type and for its properties.
 */
namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IDisplayTypes
    {
        string GetDisplayType(string objectType);

        string GetPropertyDisplayName(string objectType, string property);
    }
}
