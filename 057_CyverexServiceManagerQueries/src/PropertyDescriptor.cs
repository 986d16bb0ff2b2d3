/*
 * Pairs an OData EDM property with a name. It reports whether the property's type is a collection
 * or structured, and gives the element type, so a collection property reports the type of its
 * items.
 */
using Microsoft.OData.Edm;
using System;

namespace Cyverex.ServiceManager.Queries
{
    internal class PropertyDescriptor
    {
        internal PropertyDescriptor(IEdmProperty property, string name)
        {
            this.Property = property;
            this.Name = name;
        }

        internal bool IsCollection => this.Property.Type.IsCollection();

        internal bool IsStructured => this.Property.Type.IsStructured();

        internal IEdmType Type => this.Property.Type.Definition.AsElementType();

        internal IEdmProperty Property { get; set; }

        internal string Name { get; set; }
    }
}
