/*
 * Marks a class with one EDM type kind that always counts as a collection, because the base
 * constructor is passed true.
 */
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class EdmCollectionTypeAttribute : EdmTypeAttribute
{
    public EdmCollectionTypeAttribute(EdmTypeKind typeKind) : base(typeKind, true)
    {}
}
