/*
 * Serializes objects to JSON text with the shared default settings, giving camel-cased names and
 * omitting nulls.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Serialization;

internal class JsonSerializer : IJsonSerializer
{
    public string Serialize(object value)
    {
        return JsonConvert.SerializeObject(value, JsonSettings.Default);
    }
}
