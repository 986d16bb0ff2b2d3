/*
 * Converts values to column form and back. Reading a value back also uses the property definition.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IValueConverter
{
    object? ToColumnValue(object? nativeValue);
    object? FromColumnValue(object? columnValue, PropDefinition propDefinition);
}
