using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Configuration.Contracts
{
    /// <summary>
    /// Interface for an accessibility checker.
    /// </summary>
    public interface IAccessibilityChecker
    {
        /// <summary>
        /// Asynchronous method to check for write access to the specified object path.
        /// </summary>
        /// <param name="objectPath">The system qualified object path to check.</param>
        /// <returns>The accessibility check result.</returns>
        Task<AccessibilityCheckResult> CheckAsync(string objectPath);

        /// <summary>
        /// Asynchronous method to check for write access to an object of the specified type.
        /// </summary>
        /// <param name="objectType">The type of object to check.</param>
        /// <returns>The accessibility check result.</returns>
        Task<AccessibilityCheckResult> CheckAsync(string objectType, string systemId);

        /// <summary>
        /// Method to check for write access to an object of the specified type.
        /// </summary>
        /// <param name="objectType">The type of object to check.</param>
        /// <returns>The accessibility check result.</returns>
        AccessibilityCheckResult Check(string objectType, string systemId);

        /// <summary>
        /// Checks access to the specified object path and throws on failure.
        /// </summary>
        /// <param name="objectPath">The system qualified object path.</param>
        Task CheckAndThrowAsync(string objectPath);
    }
}
