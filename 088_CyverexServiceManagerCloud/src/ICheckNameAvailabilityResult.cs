/*
 * Result of a name-availability check, reusing the Azure Storage Reason type.
 */
using Microsoft.Azure.Management.Storage.Fluent.Models;

namespace Cyverex.ServiceManager.Cloud
{
    public interface ICheckNameAvailabilityResult
    {
        string? Message { get; }
        bool? IsAvailable { get; }
        Reason? Reason { get; }
    }
}
