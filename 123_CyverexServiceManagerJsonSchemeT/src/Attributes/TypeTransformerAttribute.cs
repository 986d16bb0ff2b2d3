/*
 * Abstract base for the type-marking attributes; it holds only the IsCollection flag, which is
 * fixed at construction.
 */
using System;

namespace Cyverex.ServiceManager.JsonScheme.Transformers.Contracts.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public abstract class TypeTransformerAttribute : Attribute
{
    /// <summary>
    /// With no argument, IsCollection keeps the bool default of false.
    /// </summary>
    public TypeTransformerAttribute() {}

    public TypeTransformerAttribute(bool isCollection)
    {
        IsCollection = isCollection;
    }
    
    public bool IsCollection { get;  }
}
