/*
 * Value converter for keys that can also render a native value as filter text.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IKeyConverter : IValueConverter
{
    string ToFilterValue(object nativeValue);
}
