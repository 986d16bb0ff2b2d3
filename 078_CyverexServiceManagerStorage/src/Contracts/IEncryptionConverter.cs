namespace Cyverex.ServiceManager.Storage.Contracts;

/// <summary>
/// Converts values stored encrypted in a column.
/// </summary>
public interface IEncryptionConverter : IValueConverter
{
}
