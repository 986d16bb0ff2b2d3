/*
 * Writes a GraphObject after encrypting each value whose key matches, ignoring case, a public
 * property of the object's runtime type marked with EncryptedAttribute; other values go to
 * GraphObjectWriteConverter.
 */
using System.Reflection;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization;

public class GraphObjectWriteEncryptedConverter : GraphObjectWriteConverter
{
    private readonly ILog logger;
    private readonly IDataEncryption encryptor;

    public GraphObjectWriteEncryptedConverter(ILog logger, IDataEncryption encryptor)
    {
        this.logger = logger;
        this.encryptor = encryptor;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value is GraphObject graphInstance)
        {
            // The sorted, case-insensitive copy leaves the object's own dictionary untouched,
            // orders the output keys and lets a key "password" match a property named Password.
            // Keys that differ only in case make this constructor throw ArgumentException.
            var data = new SortedDictionary<string, object>(graphInstance.Properties, StringComparer.OrdinalIgnoreCase);

            var encryptedProperties = value.GetType().GetProperties().Where(p => p.IsDefined(typeof(EncryptedAttribute), true));
            foreach (var encryptedProperty in encryptedProperties)
            {
                if (data.TryGetValue(encryptedProperty.Name, out var valueData))
                {
                    // Marked properties absent from the data are not added.
                    data[encryptedProperty.Name] = GetEncryptedValue(encryptedProperty.Name, valueData);
                }
            }
            serializer.Serialize(writer, data);
        }
        else
        {
            base.WriteJson(writer, value, serializer);
        }
    }

    private string GetEncryptedValue(string propertyName, object value)
    {
        try
        {
            // Only non-empty strings are encrypted; any other value, such as 5 or "", and any
            // failed encryption is written as null.
            if (value is string valueString && !string.IsNullOrEmpty(valueString))
            {
                return encryptor.Protect(valueString);
            }
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to encrypt property {propertyName}: {e.Message}");
        }
        return null;
    }
}
