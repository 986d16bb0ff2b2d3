/*
 * Wraps Newtonsoft.Json behind IJsonSerializer with four settings objects. All four share one
 * converter list (the injected converters plus a string enum converter) and one contract resolver.
 * Each variant differs from the defaults in a single option: indentation, thrown errors, or
 * assigning JSON nulls. Callers pick a variant through the boolean arguments. With the defaults,
 * errors are logged and skipped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Cyverex.ServiceManager.Provider.Serialization;

public sealed class JsonSerializer : IJsonSerializer
{
    private readonly ILog logger;

    private JsonSerializerSettings settings;
    private JsonSerializerSettings formatSettings;
    private JsonSerializerSettings strictSettings;
    private JsonSerializerSettings nullSettings;

    public JsonSerializer(
        IFactory<JsonConverter> converters,
        ILog logger,
        IEncryptedPropertyContractResolver encryptedContractResolver)
    {
        this.logger = logger;

        // The factory's converters come first and StringEnumConverter last, so enums are written
        // as names; this single list instance is shared by all four settings.
        List<JsonConverter> list = new(converters.GetInstances())
        {
            new StringEnumConverter()
        };

        settings = CreateDefaultSettings(list, encryptedContractResolver);
        formatSettings = CreateDefaultSettings(list, encryptedContractResolver);
        formatSettings.Formatting = Formatting.Indented;

        strictSettings = CreateDefaultSettings(list, encryptedContractResolver);
        // Removing the handler lets deserialization errors throw instead of being logged and
        // skipped.
        strictSettings.Error = null;

        nullSettings = CreateDefaultSettings(list, encryptedContractResolver);
        // Overrides the default Ignore so JSON nulls are assigned to members rather than skipped.
        nullSettings.NullValueHandling = NullValueHandling.Include;
    }

    public string Serialize<T>(T value, bool format) =>
        value == null ? null : JsonConvert.SerializeObject(value, format ? formatSettings : settings);

    public T Deserialize<T>(string value, bool includeNulls = false) =>
        value != null
            ? JsonConvert.DeserializeObject<T>(value, includeNulls ? nullSettings : settings)
            : default;

    public object Deserialize(string value, Type type, bool supressErrors = true) =>
        value != null
            ? JsonConvert.DeserializeObject(
                value,
                type,
                supressErrors ? settings : strictSettings)
            : null;

    /// <summary>
    /// Reads with the default, error-suppressing settings; disposing the StreamReader also disposes
    /// the caller's stream.
    /// </summary>
    public T Deserialize<T>(Stream stream)
    {
        using StreamReader sr = new(stream);
        using JsonTextReader reader = new(sr);
        return Newtonsoft.Json.JsonSerializer
            .CreateDefault(settings)
            .Deserialize<T>(reader);
    }

    /// <summary>
    /// With no resolver supplied, property names are camel-cased; TypeNameHandling.None keeps the
    /// JSON from choosing which types get created.
    /// </summary>
    private JsonSerializerSettings CreateDefaultSettings(IList<JsonConverter> converters, IContractResolver contractResolver) =>
        new()
        {
            ContractResolver = contractResolver ?? new CamelCasePropertyNamesContractResolver(),
            TypeNameHandling = TypeNameHandling.None,
            Converters = converters,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = (sender, args) =>
            {
                args.ErrorContext.Handled = true;
                logger.Info("Json serialization failed: " + args.ErrorContext?.Error?.Message);
            }
        };
}
