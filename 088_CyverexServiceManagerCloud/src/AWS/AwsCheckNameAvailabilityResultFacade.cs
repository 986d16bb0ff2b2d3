/*
 * Wraps an existence check or an error message as an Azure storage name-availability result, so
 * the result can be handled like an Azure one.
 */
using Microsoft.Azure.Management.Storage.Fluent.Models;

// ReSharper disable once CheckNamespace
namespace Cyverex.ServiceManager.Cloud.AWS;

public class AwsCheckNameAvailabilityResultFacade : ICheckNameAvailabilityResult
{
    public AwsCheckNameAvailabilityResultFacade(bool exists)
    {
        IsAvailable = !exists;
        // If the name is free, Reason and Message stay null.
        if (exists)
        {
            Reason = Microsoft.Azure.Management.Storage.Fluent.Models.Reason.AlreadyExists;
            return;
        }
    }

    public AwsCheckNameAvailabilityResultFacade(string errorMessage)
    {
        // Null means availability could not be determined, rather than true or false.
        IsAvailable = null;
        Reason = Microsoft.Azure.Management.Storage.Fluent.Models.Reason.AccountNameInvalid;
        Message = errorMessage;
    }

    public string Message { get; set; }

    public bool? IsAvailable { get; set; }

    public Reason? Reason { get; set; }
}
