using System;
using System.Collections;
using Cyverex.Graph.Common;

namespace Cyverex.Graph.Client.Converters
{
    /// <summary>
    /// Contains helper methods meant to be used by <see cref="IPropertyConverter"/> implementations.
    /// </summary>
    public static class ConverterUtils
    {
        /// <summary>
        /// Checks whether the given Clr instance is enumerable (i.e. is a collection or array).
        /// </summary>
        /// <param name="instance">Clr object instance to check.</param>
        /// <returns>true if the object instance implements IEnumerable, false otherwise.</returns>
        public static Boolean IsEnumerable(Object instance)
        {
            ExceptionHelper.CheckArgumentNotNull(instance, "instance");

            // This could return false for a custom collection class that does not implement IEnumerable.
            Type t = instance.GetType();
            // String is excluded because it implements IEnumerable over its chars. Without this
            // check, "abc" would be treated as a collection of three items.
            return typeof(String) != t && typeof(IEnumerable).IsAssignableFrom(t);
        }

        /// <summary>
        /// Checks whether the given Clr instance is enumerable excluding dictionary type
        /// </summary>
        /// <param name="instance">Clr object instance to check.</param>
        /// <returns>true if the object instance implements IEnumerable but not System.Collections.IDictionary, false otherwise.</returns>
        public static bool IsEnumerableNotDictionary(object instance)
        {
            ExceptionHelper.CheckArgumentNotNull(instance, "instance");

            Type t = instance.GetType();
            // Dictionaries are excluded as well, so an IDictionary is treated as a single value
            // rather than as a sequence of entries.
            return typeof(string) != t && !typeof(IDictionary).IsAssignableFrom(t) && typeof(IEnumerable).IsAssignableFrom(t);
        }

        /// <summary>
        /// Creates an array of given type and size.
        /// The returned instance is "boxed" to Object because System.Array is not strongly typed.
        /// In other words, the callers who want to strongly typed object instances need to cast the
        /// returned instance from Object to desired type.
        /// </summary>
        /// <param name="elementType"> Type of the element in the array instance to create.</param>
        /// <param name="length">Length of the array the instance to create.</param>
        /// <returns>A new array instance of given type  length, boxed as Object.</returns>
        public static Array CreateArrayOfType(Type elementType, int length)
        {
            // MakeArrayType gives a one-dimensional T[]. A negative length throws.
            return (Array)Activator.CreateInstance(elementType.MakeArrayType(), new Object[] { length });
        }
    }
}
