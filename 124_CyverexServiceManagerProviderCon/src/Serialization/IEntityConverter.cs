/*
 * Declares conversions between GraphObject models and OData EDM entity and complex objects, singly
 * or as collections.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization
{
    public interface IEntityConverter
    {
        GraphObject Convert(EdmEntityObject source);

        /// <summary>
        /// Converting to EDM takes the target entity type as a parameter, which the
        /// EDM-to-GraphObject direction does not.
        /// </summary>
        EdmEntityObject Convert(GraphObject source, IEdmEntityType entityType);

        EdmComplexObject ConvertComplexObject(GraphObject entity, IEdmComplexType complexType);

        EdmEntityObjectCollection Convert(IEnumerable<GraphObject> source, IEdmEntityType entityType);

        EdmComplexObjectCollection ConvertComplexCollection(IEnumerable<GraphObject> source, IEdmComplexType complexType);
    }
}
