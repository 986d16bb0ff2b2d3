/*
 * Marks a class with primitive EDM type kinds; several may be applied to one class, each with its
 * own collection flag.
 */
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class EdmPrimitiveTypeAttribute : TypeTransformerAttribute
{
    /// <summary>
    /// isCollection defaults to false, so the marked type is single-valued unless a caller or
    /// subclass passes true.
    /// </summary>
    public EdmPrimitiveTypeAttribute(EdmPrimitiveTypeKind typeKind, bool isCollection = false) : base(isCollection)
    {
        TypeKind = typeKind;
    }

    public EdmPrimitiveTypeKind TypeKind { get; }
}
