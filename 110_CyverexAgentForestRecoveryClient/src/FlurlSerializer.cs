/*
 * Flurl serializer that routes request and response bodies through Newtonsoft.Json with one shared
 * settings object. It uses camel-case property names, writes enums as camel-case strings while
 * still accepting integers on read, adds a CommandJsonConverter, omits null members and handles
 * dates as UTC.
 */
using Flurl.Http.Configuration;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Cyverex.Agent.ForestRecovery.Client
{
  public sealed class FlurlSerializer : ISerializer
  {
    private readonly JsonSerializerSettings settings;
    private readonly ILog log;

    public FlurlSerializer(ILog log)
    {
      this.log = log;
      List<JsonConverter> converters = [new StringEnumConverter(new CamelCaseNamingStrategy(), true), new CommandJsonConverter(log)];
      settings = new()
      {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        TypeNameHandling = TypeNameHandling.None,
        Converters = converters,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore, //change from default
        DateTimeZoneHandling = DateTimeZoneHandling.Utc, //change from deafult
        NullValueHandling = NullValueHandling.Ignore, //change from deafult
        MissingMemberHandling = MissingMemberHandling.Ignore,
        Error = (sender, args) =>
        { 
          // Marking the error handled makes Newtonsoft skip the failing member and continue. A
          // malformed field is logged at Info and left at its default instead of failing the whole
          // call.
          args.ErrorContext.Handled = true; 
          log.Info("Serialization failure: " + args?.ErrorContext?.Error.Message + " Path: " + args?.ErrorContext?.Path);
        }

      };
    }

    public string Serialize(object? value)
    {
      // Null becomes an empty body rather than the JSON literal null.
      if (value == null)
        return string.Empty;

      return JsonConvert.SerializeObject(value, settings);
    }

    public T? Deserialize<T>(string? value)
    {
      // Null input gives the type's default value without calling the parser.
      if (value == null)
        return default;

      return JsonConvert.DeserializeObject<T>(value, settings);
    }

    public T? Deserialize<T>(Stream stream)
    {
      // Disposing the reader also closes the stream passed in.
      using var reader = new StreamReader(stream);
      using var jsonReader = new JsonTextReader(reader);
      // CreateDefault applies the same settings as the string overloads, including the converters
      // and error handler.
      var serializer = JsonSerializer.CreateDefault(settings);
      return serializer.Deserialize<T>(jsonReader);
    }
  }
}
