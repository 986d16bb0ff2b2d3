/*
 * Finds types, fields, properties and methods by name and reads or writes their values. The member
 * finders walk from the given type up through its base types and return the first match, or null
 * when nothing matches. The value helpers turn a missing member into a default or false result
 * instead of throwing. This lets the proxy classes fall back to null or default values when a
 * framework member cannot be found.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Cyverex.Api.Graph.Contracts.Attributes
{
    internal static class ReflectionUtils
    {
        /// <summary>
        /// Searches only the assemblies already loaded into the current AppDomain whose simple name
        /// matches case-insensitively. It returns the first type whose short name, without
        /// namespace, also matches case-insensitively.
        /// </summary>
        internal static Type FindType(string assembly, string name)
        {
            var searchAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(g => StringComparer.OrdinalIgnoreCase.Equals(g.GetName()?.Name, assembly));
            foreach (var item in searchAssemblies)
            {
                var types = item.GetTypes();
                foreach (var type in types)
                {
                    if (StringComparer.OrdinalIgnoreCase.Equals(type.Name, name))
                        return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same short-name, case-insensitive match as the string overload, but within one
        /// given assembly; the first match in GetTypes order wins.
        /// </summary>
        internal static Type FindType(Assembly assembly, string name)
        {
                var types = assembly.GetTypes();
                foreach (var type in types)
                {
                    if (StringComparer.OrdinalIgnoreCase.Equals(type.Name, name))
                        return type;
                }

            return null;
        }

        /// <summary>
        /// Walking BaseType is needed because GetField on a derived type does not return private
        /// fields declared in a base class.
        /// </summary>
        internal static FieldInfo FindPrivateField(Type type, string name)
        {
            while (type != null)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                    return field;

                type = type.BaseType;
            }

            return null;
        }

        internal static PropertyInfo FindPrivateProperty(Type type, string name)
        {
            while (type != null)
            {
                var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                    return property;

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// With no binding flags only public members are matched, so this method and FindMethod see
        /// only public instance and static members.
        /// </summary>
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            while (type != null)
            {
                var property = type.GetProperty(name);
                if (property != null)
                    return property;

                type = type.BaseType;
            }

            return null;
        }

        internal static MethodInfo FindPrivateMethod(Type type, string name)
        {
            while (type != null)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
                if (method != null)
                    return method;

                type = type.BaseType;
            }

            return null;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            while (type != null)
            {
                var method = type.GetMethod(name);
                if (method != null)
                    return method;

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// Matches non-public static methods by name, and also by parameter count when paramCount
        /// is given, taking the first match. With a null paramCount, any overload of that name may
        /// be returned. A null type returns null at once.
        /// </summary>
        internal static MethodInfo FindPrivateStaticMethod(Type type, string name, int? paramCount = null)
        {
            while (type != null)
            {
                var method = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault(
                    g =>
                    {
                        if (g.Name == name)
                        {
                            if (paramCount != null)
                                return g.GetParameters().Length == paramCount;

                            return true;
                        }

                        return false;
                    });

                if (method != null)
                    return method;

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// A null FieldInfo gives default(T); otherwise the raw value is cast to T, so T has to fit
        /// the field's actual type.
        /// </summary>
        internal static T GetFieldValue<T>(FieldInfo fi, object instance)
        {
            if (fi == null)
                return default(T);

            var obj = fi.GetValue(instance);
            return (T)obj;
        }

        /// <summary>
        /// Returns default(T) when the property is missing or has no getter, and casts the value to
        /// T otherwise.
        /// </summary>
        internal static T GetPropertyValue<T>(PropertyInfo pi, object instance)
        {
            if (pi == null)
                return default(T);

            if (!pi.CanRead)
                return default(T);

            return (T)pi.GetValue(instance);
        }

        internal static object GetPropertyValue(PropertyInfo pi, object instance)
        {
            if (pi == null)
                return null;

            if (!pi.CanRead)
                return null;

            return pi.GetValue(instance);
        }

        /// <summary>
        /// Reports whether a write happened: false for a missing property or one without a setter,
        /// true after SetValue.
        /// </summary>
        internal static bool SetPropertyValue(PropertyInfo pi, object instance, object value)
        {
            if (pi == null)
                return false;

            if (pi.CanWrite)
                pi.SetValue(instance, value);

            return pi.CanWrite;
        }
    }
}
