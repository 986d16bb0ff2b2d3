/*
 * Marks a class with primitive EDM type kinds that always count as collections; several may be
 * applied, and each passes true for IsCollection.
 */
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class EdmPrimitiveCollectionTypeAttribute : EdmPrimitiveTypeAttribute
{
    public EdmPrimitiveCollectionTypeAttribute(EdmPrimitiveTypeKind typeKind) : base(typeKind, true)
    {}

}
