using Cyverex.ServiceManager.Provider.Contracts.Serialization;

namespace Cyverex.ServiceManager.Office365.Exchange.Serialization;

/// <summary>
/// Converts between Exchange Online JSON and graph records; registered apart from the common converter so the
/// Exchange provider gets the one that fixes record ids and drops service-only values.
/// </summary>
public interface IExchangeGraphConverter : IJsonGraphConverter
{
}
