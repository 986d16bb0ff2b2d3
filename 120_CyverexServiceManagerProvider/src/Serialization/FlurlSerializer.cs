/*
 * Adapts the project's JSON serializer to Flurl's ISerializer so Flurl requests and responses are
 * written and read through it.
 */
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Flurl.Http.Configuration;
namespace Cyverex.ServiceManager.Provider.Serialization;

public sealed class FlurlSerializer : ISerializer
{
    #region Field(s)
    private readonly IJsonSerializer jsonSerializer;
    #endregion
    #region Init
    public FlurlSerializer(IJsonSerializer jsonSerializer)
    {
        this.jsonSerializer = jsonSerializer;
    }
    #endregion
    #region ISerializer
    public string Serialize(object value)
    {
        // A null body becomes an empty string rather than the JSON literal null.
        if (value is null) { return string.Empty; }
        return this.jsonSerializer.Serialize<object>(value, false);
    }
    public T Deserialize<T>(string value)
    {
        return this.jsonSerializer.Deserialize<T>(value, false);
    }
    public T Deserialize<T>(Stream stream)
    {
        return this.jsonSerializer.Deserialize<T>(stream);
    }
    #endregion
}
