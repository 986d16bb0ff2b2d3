/*
 * Defines the Newtonsoft.Json settings used when scheme objects are written out.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Serialization;

public class JsonSettings
{
    /// <summary>
    /// Builds a new settings object on each access, so a caller changing it does not affect others;
    /// enums become camel-cased strings and unknown members are ignored.
    /// </summary>
    public static JsonSerializerSettings Default => new()
    {
        TypeNameHandling = TypeNameHandling.None,
        NullValueHandling = NullValueHandling.Ignore,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Converters = new List<JsonConverter>
        {
            new StringEnumConverter
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            }
        }
    };
}
