using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
namespace Cyverex.PolicyManager.Common.Misc
{
/// <summary>
/// The custom resolver for JSON serialization extended to prevent serializing collection items with zero count.
/// </summary>
public class CustomContractResolver : DefaultContractResolver
{
    protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
    {
        IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);
        // Only serialize generic collection properties whose Count > 0.
        foreach (JsonProperty prop in properties)
        {
            // Apply filter only to generic types implementing ICollection
            if (prop.PropertyType.IsGenericType && typeof(ICollection).IsAssignableFrom(prop.PropertyType.GetGenericTypeDefinition()))
            {
                // The lambda captures the loop variable; in C# 5 and later each foreach iteration
                // has its own copy, so each property keeps its own provider.
                prop.ShouldSerialize = instance =>
                {
                    object value = prop.ValueProvider.GetValue(instance);

                    // Null and empty collections are both omitted from the output.
                    return value != null && ((ICollection)value).Count > 0;
                };
            }
        }

        return properties;
    }
}
}
