using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Cyverex.ServiceManager.UIScheme.Extentions
{
    public static class ObjectCloner
    {
        public static T Clone<T>(object obj, bool deep = false) where T : new()
        {
            // Type T must already be the object's runtime type, otherwise the call throws before
            // any copying.
            if (obj is not T) throw new Exception("Cloning object must match output type");
            return (T)Clone(obj, deep);
        }

        public static object Clone(this object obj, bool deep = true)
        {
            if (obj == null) return null;
            Type type = obj.GetType();
            // Primitives, strings, collections and types without a parameterless constructor are
            // returned as the same instance, not copied: a collection's items sit behind its
            // indexer, which the property copy below skips.
            if (type.IsPrimitive || type == typeof(string) || obj is System.Collections.IEnumerable ||
                type.GetConstructors().FirstOrDefault(x => x.GetParameters().Length == 0) == null) return obj;
            List<PropertyInfo> properties = type.GetProperties().ToList();
            // Deep mode also copies non-public instance properties and clones each value
            // recursively; with no cycle check a self-referencing graph recurses forever. Shallow
            // mode copies the values as they are.
            if (deep) properties.AddRange(type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic));
            object newObj = Activator.CreateInstance(type);
            foreach (PropertyInfo property in properties)
            {
                // Properties with no public setter, and indexers, are skipped, so the copy keeps the
                // constructor defaults for them.
                if (property.GetSetMethod() == null || property.GetIndexParameters().Length > 0) continue;
                object propValue = deep ? Clone(property.GetValue(obj, null), deep) : property.GetValue(obj, null);
                property.SetValue(newObj, propValue, null);
            }
            return newObj;
        }
    }
}
