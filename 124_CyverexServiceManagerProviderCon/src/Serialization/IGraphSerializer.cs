using System;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization
{
    /// <summary>
    /// Describes the JSON serializer used by internal models
    /// </summary>
    public interface IGraphSerializer
    {
        /// <summary>
        /// Serializes an object to a JSON string
        /// </summary>
        /// <typeparam name="T">Type of object to be serialized</typeparam>
        /// <param name="value">The object to be serialized</param>
        /// <param name="format">Makes the output human readable</param>
        /// <returns>A JSON string</returns>
        string Serialize<T>(T value, bool format = false);

        /// <summary>
        /// Deserializes a string into an object of given type
        /// </summary>
        /// <typeparam name="T">Type of the output object</typeparam>
        /// <param name="value">The JSON value to be parsed</param>
        T Deserialize<T>(string value);

        /// <summary>
        /// Deserializes like Deserialize, but returns the default of T instead of throwing when the
        /// value cannot be parsed.
        /// </summary>
        T TryDeserialize<T>(string value);

        /// <summary>
        /// Deserializes a string into an object of a type known only at runtime.
        /// </summary>
        object Deserialize(string value, Type type);
    }
}
