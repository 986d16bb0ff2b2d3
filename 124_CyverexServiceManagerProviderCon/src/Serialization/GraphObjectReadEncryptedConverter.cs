/*
 * Extends GraphObjectConverter so that, once the base yields a GraphObject, each public property
 * of objectType marked with EncryptedAttribute, including inherited marks, is read from the object
 * as a string and replaced by its decrypted form. Decryption failures are logged as warnings and
 * leave the stored text in place.
 */
using System.Reflection;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using Newtonsoft.Json;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization;

public class GraphObjectReadEncryptedConverter : GraphObjectConverter
{
    private readonly ILog logger;
    private readonly IDataEncryption encryptor;

    public GraphObjectReadEncryptedConverter(ILog logger, IDataEncryption encryptor)
    {
        this.logger = logger;
        this.encryptor = encryptor;
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var result = base.ReadJson(reader, objectType, existingValue, serializer);
        if (result is GraphObject graphObj)
        {
            // Uses the requested objectType, not the runtime type of the result.
            var encryptedProperties = objectType.GetProperties().Where(p => p.IsDefined(typeof(EncryptedAttribute), true));

            foreach (var encryptedProperty in encryptedProperties)
            {
                graphObj.Set(encryptedProperty.Name, TryDecryptValue(encryptedProperty.Name, graphObj.Get<string>(encryptedProperty.Name)));
            }
        }
        return result;
    }

    public object TryDecryptValue(string name, string encryptedString)
    {
        try
        {
            if (encryptedString != null)
            {
                return encryptor.Unprotect(encryptedString);
            }
        }
        catch (Exception e)
        {
            logger.Warn($"Failed to decrypt property {name}: {e.Message}");
        }
        // On null input or a failed decryption the input string is returned unchanged.
        return encryptedString;
    }
}
