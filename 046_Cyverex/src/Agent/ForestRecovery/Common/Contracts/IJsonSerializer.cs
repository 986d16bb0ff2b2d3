using System.IO;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// JSON serializer/deserializer wrapper.
/// </summary>
public interface IJsonSerializer
{
    /// <summary>
    /// Serializes value to JSON string.
    /// </summary>
    /// <typeparam name="T">
    /// Serialized type.
    /// </typeparam>
    /// <param name="value">
    /// The value.
    /// </param>
    /// <param name="format">
    /// If true, JSON contents is formatted, otherwise minimal size.
    /// </param>
    string Serialize<T>(T value, bool format = false);

    /// <summary>
    /// Deserializes JSON string.
    /// </summary>
    /// <typeparam name="T">
    /// Deserialized type.
    /// </typeparam>
    /// <param name="value">
    /// String containing JSON.
    /// </param>
    /// <param name="includeNulls">
    /// If true, includes null values, otherwise omits.
    /// </param>
    T Deserialize<T>(string value, bool includeNulls = false);

    /// <summary>
    /// Deserializes JSON stream.
    /// </summary>
    /// <typeparam name="T">
    /// Deserialized type.
    /// </typeparam>
    /// <param name="stream">
    /// Stream containing JSON.
    /// </param>
    T Deserialize<T>(Stream stream);
}
