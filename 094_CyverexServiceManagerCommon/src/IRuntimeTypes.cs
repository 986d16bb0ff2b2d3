using System;

namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// Finds a type by its full name among the loaded assemblies.
    /// </summary>
    public interface IRuntimeTypes
    {
        Type GetType(string fullTypeName);

        bool IsAssignableFrom(string fullTypeName, Type baseOrSameType);
    }
}
