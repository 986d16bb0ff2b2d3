/*
 * Supplies a value on demand; its type is left to the implementation.
 */
namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IValueGenerator
{
    object GetValue();
}
