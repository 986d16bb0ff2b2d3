using System;
using System.Linq;
using System.Reflection;

namespace Cyverex.Api.OAuth.Wrappers
{
    /// <summary>
    /// Finds a library type by simple name, ignoring case, as TokenValidationParametersWrapper does; a missing type
    /// throws TypeLoadException naming it.
    /// </summary>
    internal static class WrapperTypes
    {
        internal static Type Find(Assembly assembly, string name)
        {
            if (null == assembly)
            {
                throw new ArgumentNullException(nameof(assembly));
            }
            var type = assembly.GetTypes().FirstOrDefault(t => StringComparer.OrdinalIgnoreCase.Equals(name, t.Name));
            if (null == type)
            {
                throw new TypeLoadException(name);
            }
            return type;
        }
    }
}
