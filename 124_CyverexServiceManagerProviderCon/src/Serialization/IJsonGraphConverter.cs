using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization
{
    /// <summary>
    /// Converts jsons to graph objects
    /// </summary>
    public interface IJsonGraphConverter
    {
        /// <summary>
        /// Converts a json to strong type Graph
        /// </summary>
        /// <param name="jsonObject">Json to be converted</param>
        /// <param name="typeName">Type of the entity that the json should be converted into</param>
        /// <returns>Graph object of correct type populated with the values inside the json</returns>
        GraphObject ToGraphObject(object jsonObject, string typeName);
        /// <summary>
        /// Converts a single JSON value into the runtime value of the named property on the given
        /// entity type.
        /// </summary>
        object ConvertValue(string propName, string typeName, string jsonValue);

        /// <summary>
        /// Converts a jsonable strong type graph object into a container object that has DynamicProps property set.
        /// This method should only be required internally in cases where it's known that the source object does not have
        /// a generator generated model
        /// </summary>
        /// <param name="source">Source Graph object to be converted</param>
        /// <returns>A graph object with given source in the DynamicProps</returns>
        GraphObject FromGraphObject(GraphObject source);

        /// <summary>
        /// Gets DynmaicProps from a graph object and sets comparable values in given entity
        /// </summary>
        /// <param name="entity">The target entity to have the values set in</param>
        /// <param name="dynamicProps">The source dynamic props object</param>
        void SetDynamicProps(GraphObject entity, GraphObject dynamicProps);
    }
}
