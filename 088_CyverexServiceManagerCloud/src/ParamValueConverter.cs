/*
 * Defines the parameter and output shapes of a cloud deployment, together with a JSON converter
 * that stores each marked property as an object with a single "value" entry, the form Azure
 * Resource Manager uses for template parameters and outputs. DeploymentParams is written through
 * the converter, and DeploymentOutput is read back through it. DeploymentResult holds the parsed
 * output alongside the raw text and the machines.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Cloud
{
    /// <summary>
    /// Each property is read from a wrapped form such as {"storageAccountName": {"value": "abc"}},
    /// and only the inner value is kept.
    /// </summary>
    public class DeploymentOutput
    {
        [JsonConverter(typeof(ParamValueConverter))]
        public string storageAccountName { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string[] virtualMachines { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string binariesShareUrl { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string binariesCanonicalizedResource { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string storageAccountKey { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string relayConnectionEndpoint { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string relayConnectionString { get; set; }
   }

    /// <summary>
    /// Example: region "westeurope" is written as "region": {"value": "westeurope"}, and
    /// virtualMachines as {"value": [...]}, with the fields of each VMDescriptor written plainly
    /// inside the array.
    /// </summary>
    internal class DeploymentParams
    {
        [JsonConverter(typeof(ParamValueConverter))]
        public string uniqueResourcePrefix { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public VMDescriptor[] virtualMachines { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string region { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string vnetIpRange { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public bool deployBastion { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string subnetDefaultIpRange { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string subnetBastionIpRange { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string adminUserName { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public string adminPassword { get; set; }
        [JsonConverter(typeof(ParamValueConverter))]
        public bool deployVmPublicIp { get; set; }
    }

    public class DeploymentResult
    {
        public DeploymentOutput Output { get; set; }
        public string RawOutput { get; set; }
        public cloudVirtualMachine[] Machines { get; set; }
    }

    public class ParamValueConverter : JsonConverter
    {
        private const string NestedPropertyName = "value";

        /// <summary>
        /// Returns true for every type because the converter is applied only through attributes on
        /// individual properties.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // A bare value without the wrapping object, such as "abc", is rejected with
            // NotSupportedException.
            if (reader.TokenType != JsonToken.StartObject)
            {
                throw new NotSupportedException();
            }

            var jObject = JObject.Load(reader);

            // Any other entries in the wrapper are ignored, and a wrapper with no "value" entry
            // yields null.
            var jToken = jObject[NestedPropertyName];

            return jToken?.ToObject(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the value through a fresh JToken inside a new wrapper object, so the output
            // always has the {"value": ...} shape.
            var obj = new JObject {
                { NestedPropertyName, JToken.FromObject(value) }
            };
            obj.WriteTo(writer);
        }
    }

    internal class VMDescriptor
    {
        public string name { get; set; }
        public string ipAddress { get; set; }
        public IPAllocationMethod allocationMethod { get; set; }
        public string size { get; set; }
        public VMImageDescriptor image { get; set; }

        /// <summary>
        /// Makes the allocation method serialize as the text "Static" or "Dynamic" instead of 0 or
        /// 1.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum IPAllocationMethod
        {
            Static,
            Dynamic
        }
    }

    internal class VMImageDescriptor
    {
        public string publisher { get; set; }
        public string offer { get; set; }
        public string sku { get; set; }
        public string version { get; set; }
    }
}
