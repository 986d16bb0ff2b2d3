/*
 * Tags a class with a component type, read back through ComponentType; AllowMultiple lets one
 * class carry several such tags.
 */
using System;

namespace Cyverex.ServiceManager.UIScheme.Schemes.Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TransformerAttribute : Attribute
    {
        public Type ComponentType { get; }
        public TransformerAttribute(Type componentType)
        {
            ComponentType = componentType;
        }
    }
}
