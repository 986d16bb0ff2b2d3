namespace Cyverex.ServiceManager.Common
{
    /// <summary>
    /// Finds types by full name among the assemblies loaded in the process.
    /// </summary>
    public interface IRuntimeTypes
    {
        Type GetType(string fullTypeName);

        bool IsAssignableFrom(string fullTypeName, Type baseOrSameType);
    }
}
