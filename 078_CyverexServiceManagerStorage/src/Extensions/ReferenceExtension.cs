/*
 * Builds the join alias for a reference.
 */
using Cyverex.ServiceManager.Storage.Contracts.Models;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    internal static class ReferenceExtension
    {
        internal static string ToJoinSource(this Reference reference)
        {
            // The alias is "J" followed by the reference id, so Id 7 gives "J7".
            return $"J{reference.Id}";
        }
    }
}
