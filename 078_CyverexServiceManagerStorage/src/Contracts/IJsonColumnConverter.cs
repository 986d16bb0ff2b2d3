namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Converts values stored as JSON text in a column.
/// </summary>
public interface IJsonColumnConverter : IValueConverter
{
}
