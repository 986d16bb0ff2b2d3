/*
 * Maps between CLR types and EDM types for an OData model by delegating to EdmLibHelpers, and
 * classifies runtime values as primitives or primitive collections.
 */
using System.Collections;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Query.Binder;
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Provider
{
    /// <summary>
    /// EDM model helper
    /// </summary>
    /// <example cref="Cyverex.ServiceManager.Provider.Contracts.IModelHelper" />
    public class ModelHelper : IModelHelper
    {
        public IEdmType GetEdmType(IEdmModel model, Type clrType)
        {
            return EdmLibHelpers.GetEdmType(model, clrType);
        }

        public Type GetClrType(IEdmModel model, IEdmType type)
        {
            return EdmLibHelpers.GetClrType(model, type);
        }

        public IEdmPrimitiveType GetPrimitiveElementType(object value)
        {
            if (value == null)
                return null;
            // A null value returns null before any type is read. Collections are then judged by
            // their element type, and other values by their runtime type.
            var type = value is ICollection collection ? collection.GetElementType() : value.GetType();
            return EdmLibHelpers.GetEdmPrimitiveTypeOrNull(type);
        }

        public bool IsPrimitiveCollection(object value)
        {
            // True only for an ICollection whose element type maps to an EDM primitive type, so a
            // single primitive value that is not a collection returns false.
            return value is ICollection && GetPrimitiveElementType(value) != null;
        }
    }
}
