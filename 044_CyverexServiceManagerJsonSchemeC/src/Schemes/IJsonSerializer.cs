namespace Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

/// <summary>
/// Json serializer contract.
/// </summary>
public interface IJsonSerializer
{
	/// <summary>
	/// Serializes the given object.
	/// </summary>
	/// <param name="value">The object to serialize.</param>
	/// <returns>Serialized object.</returns>
	string Serialize(object value);
}
