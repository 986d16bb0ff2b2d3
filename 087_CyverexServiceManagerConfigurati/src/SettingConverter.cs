/*
 * Converts setting values between graph objects and the strings stored in a column. Ordinary
 * values are stored as their serialized JSON. Protected values are serialized, encrypted and
 * wrapped in an object with a single blobData property. Reading reverses this: it parses the
 * column, and if it finds a blobData string it decrypts it and parses the result again as a
 * protected value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Cyverex.ServiceManager.Common.Contracts.Encryption;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Storage.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using log4net;
using Newtonsoft.Json.Linq;

namespace Cyverex.ServiceManager.Configuration
{
    public class SettingConverter : IValueConverter
    {
        private const string blobData = "blobData";
        private readonly IDataEncryption encryptor;

        private readonly IGraphSerializer serializer;
        private readonly IJsonSerializer jsonClrserializer;
        private readonly IJsonGraphConverter jsonGraphSerializer;
        private readonly ILog logger;

        public SettingConverter(IDataEncryption encryptor,
         IGraphSerializer serializer, IJsonSerializer jsonserializer, IJsonGraphConverter jsonGraphSerializer,
         ILog logger)
        {
            this.encryptor = encryptor;
            this.logger = logger;
            this.serializer = serializer;
            this.jsonGraphSerializer = jsonGraphSerializer;
            jsonClrserializer = jsonserializer;
        }

        /// <summary>
        /// A null or non-string column value gives null. Any exception, including malformed JSON or
        /// a failed decryption, is logged as a warning and also gives null.
        /// </summary>
        public object FromColumnValue(object columnValue, PropDefinition propDefinition)
        {
            try
            {
                var strValue = columnValue as string;
                var gData = Deserialize(strValue, "cyverex.graph.serviceSettingValue");
                if (gData == null)
                {
                    return null;
                }

                // An object with no blobData string is an unencrypted value and is returned as it
                // is.
                var blob = gData.Get(blobData) as string;
                if (blob == null)
                {
                    return gData;
                }

                // For example, a column of {"blobData":"<cipher>"} is unprotected to the plain
                // JSON written by ToColumnValue, which is then parsed with protectedSettingValue
                // as the base type.
                blob = encryptor.Unprotect(blob);

                return Deserialize(blob, "cyverex.graph.protectedSettingValue");
            }
            catch (Exception ex)
            {
                logger.Warn($"Failed to convert property {propDefinition.Name}: {ex.Message}");
            }

            return null;
        }

        public object ToColumnValue(object nativeValue)
        {
            // The value is serialized first. Only protected values are then replaced by the
            // encrypted wrapper, so a non-GraphObject is returned as its plain serialized string.
            var strValue = serializer.Serialize(nativeValue, false);
            var gData = nativeValue as GraphObject;
            if (gData != null)
            {
                // A value counts as protected either by its CLR type or by its objectType, which
                // covers plain GraphObjects that carry that type name.
                if (gData is protectedSettingValue || gData.GetObjectType() == "cyverex.graph.protectedSettingValue")
                {
                    var protectedValue = new GraphObject();
                    protectedValue.Set(blobData, encryptor.Protect(strValue));
                    return serializer.Serialize(protectedValue, false);
                }
            }

            return strValue;
        }

        [SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "Failed")]
        public GraphObject Deserialize(string value, string baseType)
        {
            if (value == null)
            {
                return null;
            }

            // Parsing sits outside the try block, so invalid JSON throws to the caller.
            var jObject = JObject.Parse(value);

            GraphObject graphObject = null;

            try
            {
                // Only JSON with an objectType property (matched case-insensitively) tries CLR
                // deserialization, and it uses serviceSettingValue whatever baseType is. A
                // failure, or a result that is not a GraphObject, falls through to the graph
                // converter.
                if (jObject.GetValue("objectType", StringComparison.OrdinalIgnoreCase) != null)
                {
                    graphObject = jsonClrserializer.Deserialize(value, typeof(serviceSettingValue), false) as GraphObject;
                }
            }
            catch
            {
            }

            // Without a CLR result, the object is built from the JObject using baseType.
            if (graphObject == null)
            {
                graphObject = jsonGraphSerializer.ToGraphObject(jObject, baseType);
            }

            return graphObject;
        }
    }
}
