/*
 * Converts objects to and from JSON text through Json.NET, using one settings object for compact
 * writing, one for indented writing and one for reading. The constructor builds all three from the
 * factory's converters plus a string enum converter. The write settings add a converter that
 * encrypts on write, and the read settings add one that decrypts on read. Null input yields null
 * or the type's default without calling Json.NET.
 */
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
namespace Cyverex.ServiceManager.Provider.Serialization;

public sealed class GraphSerializer : IGraphSerializer
{
    #region Field(s)
    private readonly JsonSerializerSettings serializeSettings;
    private readonly JsonSerializerSettings formatSettings;
    private readonly JsonSerializerSettings deserializeSettings;
    #endregion
    #region Init
    public GraphSerializer(IFactory<JsonConverter> converters, IEncryptedPropertyContractResolver encryptedContractResolver, ILog logger, IDataEncryption encryptor)
    {
        // The factory's instances are copied into new lists, so adding converters here leaves the
        // factory's result untouched.
        var instances = converters.GetInstances();
        var jsonConverters = new List<JsonConverter>(instances);
        jsonConverters.Add(new StringEnumConverter());
        jsonConverters.Add(new GraphObjectWriteEncryptedConverter(logger, encryptor));
        this.serializeSettings = CreateSettings(jsonConverters, encryptedContractResolver);
        // This gets the same list object as serializeSettings, so the two differ only in the
        // indented Formatting set next.
        this.formatSettings = CreateSettings(jsonConverters, encryptedContractResolver);
        this.formatSettings.Formatting = Formatting.Indented;
        // A new list keeps the read converter out of the write settings and the write converter
        // out of this one.
        jsonConverters = new List<JsonConverter>(instances);
        jsonConverters.Add(new StringEnumConverter());
        jsonConverters.Add(new GraphObjectReadEncryptedConverter(logger, encryptor));
        this.deserializeSettings = CreateSettings(jsonConverters, encryptedContractResolver);
    }
    #endregion
    #region IGraphSerializer Members
    public string Serialize<T>(T value, bool format)
    {
        if (value is null)
        {
            return null;
        }
        return JsonConvert.SerializeObject(value, format ? this.formatSettings : this.serializeSettings);
    }
    public T Deserialize<T>(string value)
    {
        if (value is null)
        {
            return default(T);
        }
        return JsonConvert.DeserializeObject<T>(value, this.deserializeSettings);
    }
    /// <summary>
    /// Returns default(T) for any exception that escapes Deserialize. Null input also yields
    /// default(T).
    /// </summary>
    public T TryDeserialize<T>(string value)
    {
        try
        {
            return Deserialize<T>(value);
        }
        catch
        {
            return default(T);
        }
    }
    public object Deserialize(string value, Type type)
    {
        if (value is null)
        {
            return null;
        }
        // Uses the same read settings as the generic overload, so encrypted fields are decrypted.
        return JsonConvert.DeserializeObject(value, type, this.deserializeSettings);
    }
    #endregion
    #region Member(s)
    /// <summary>
    /// All three settings come from here, so a change here applies to reading and writing alike.
    /// The Error callback marks every Json.NET error as handled instead of letting it propagate.
    /// Type names are not written or read, and null members are left out of the output.
    /// </summary>
    private static JsonSerializerSettings CreateSettings(IList<JsonConverter> converters, IContractResolver contractResolver = null)
    {
        var settings = new JsonSerializerSettings
        {
            ContractResolver = contractResolver ?? new DefaultContractResolver(),
            TypeNameHandling = TypeNameHandling.None,
            Converters = converters,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Error = (sender, args) => args.ErrorContext.Handled = true
        };
        return settings;
    }
    #endregion
}
