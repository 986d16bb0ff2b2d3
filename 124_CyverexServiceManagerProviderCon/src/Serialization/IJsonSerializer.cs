namespace Cyverex.ServiceManager.Provider.Contracts.Serialization
{
    /// <summary>
    /// Describes the JSON serializer used by internal models
    /// </summary>
    public interface IJsonSerializer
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
        /// <param name="includeNulls">Sets property values to null</param>
        T Deserialize<T>(string value, bool includeNulls = false);

        /// <summary>
        /// Deserializes JSON read from a stream. The stream is owned by the caller.
        /// </summary>
        T Deserialize<T>(System.IO.Stream stream);

        /// <summary>
        /// Deserializes to a runtime type. With supressErrors left at its default of true, parse
        /// errors are not thrown.
        /// </summary>
        object Deserialize(string value, Type type, bool supressErrors = true);
    }
}
