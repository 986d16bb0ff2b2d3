/*
 * Maps between CLR types and EDM types within a model, and inspects runtime values for primitive
 * collections and their element type.
 */
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Provider.Contracts
{
    public interface IModelHelper
    {
        IEdmType GetEdmType(IEdmModel model, Type clrType);

        Type GetClrType(IEdmModel model, IEdmType type);

        IEdmPrimitiveType GetPrimitiveElementType(object value);

        bool IsPrimitiveCollection(object value);
    }
}
