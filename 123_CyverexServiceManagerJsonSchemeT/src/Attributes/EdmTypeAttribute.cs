/*
 * Marks a class with a single EDM type kind, such as entity or enum, plus a collection flag.
 */
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class EdmTypeAttribute : TypeTransformerAttribute
{
    /// <summary>
    /// isCollection defaults to false, so a plain use marks a single-valued type.
    /// </summary>
    public EdmTypeAttribute(EdmTypeKind typeKind, bool isCollection = false) : base(isCollection)
    {
        TypeKind = typeKind;
    }

    public EdmTypeKind TypeKind { get; }
}
