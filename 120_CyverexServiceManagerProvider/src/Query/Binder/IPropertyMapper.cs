/*
 * Maps a property name given in a query to another name.
 */
namespace Cyverex.ServiceManager.Provider.Query.Binder
{
    public interface IPropertyMapper
    {
        string MapProperty(string propertyName);
    }
}
