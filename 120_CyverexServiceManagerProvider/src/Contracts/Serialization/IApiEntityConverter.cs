/*
 * Declares conversions in both directions between GraphObject and OData EDM entity and complex
 * objects, singly and as collections. Each conversion toward OData needs the caller to supply the
 * target EDM entity or complex type.
 */
using System.Collections.Generic;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Microsoft.AspNet.OData;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Provider.Contracts.Serialization
{
    /// <summary>
    /// ApiEntityConverter Interface class.
    /// </summary>
    public interface IApiEntityConverter
    {
        /// <summary>
        /// Convert EdmEntityObject to GraphObject.
        /// </summary>
        GraphObject Convert(EdmEntityObject source);

        /// <summary>
        /// Convert GraphObject to EdmEntityObject
        /// </summary>
        EdmEntityObject Convert(GraphObject source, IEdmEntityType entityType);

        /// <summary>
        /// Counterpart of the entity conversion for EDM complex types, which OData defines without
        /// a key.
        /// </summary>
        EdmComplexObject ConvertComplexObject(GraphObject entity, IEdmComplexType complexType);

        /// <summary>
        /// Collection form, in which every item is converted against the same entity type.
        /// </summary>
        EdmEntityObjectCollection Convert(IEnumerable<GraphObject> source, IEdmEntityType entityType);
        
        EdmComplexObjectCollection ConvertComplexCollection(IEnumerable<GraphObject> source, IEdmComplexType complexType);
    }
}
