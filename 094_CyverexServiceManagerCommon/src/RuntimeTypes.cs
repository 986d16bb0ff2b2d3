/*
 * Resolves a type from its name at runtime, first through Type.GetType and then by searching each
 * assembly already loaded in the current AppDomain, returning null when none matches.
 */
using System;

namespace Cyverex.ServiceManager.Common
{
    public class RuntimeTypes : IRuntimeTypes
    {
        public Type GetType(string fullTypeName)
        {
            var type = Type.GetType(fullTypeName);
            if (type != null)
                return type;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(fullTypeName);
                if (type != null)
                    return type;
            }

            return null;
        }

        /// <summary>
        /// True when the named type is found and the given type equals, derives from or implements
        /// it.
        /// </summary>
        public bool IsAssignableFrom(string fullTypeName, Type baseOrSameType)
        {
            var type = GetType(fullTypeName);
            return type != null && type.IsAssignableFrom(baseOrSameType);
        }

    }
}
