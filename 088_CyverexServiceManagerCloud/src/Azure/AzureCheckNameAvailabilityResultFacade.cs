/*
 * Wraps an Azure Storage name-availability check result behind ICheckNameAvailabilityResult,
 * passing its message, availability flag and reason through unchanged on each read.
 */
using Microsoft.Azure.Management.Storage.Fluent;
using Models = Microsoft.Azure.Management.Storage.Fluent.Models;


namespace Cyverex.ServiceManager.Cloud.Azure
{
    public class AzureCheckNameAvailabilityResultFacade : ICheckNameAvailabilityResult
    {
        private readonly CheckNameAvailabilityResult _inner;

        public AzureCheckNameAvailabilityResultFacade(CheckNameAvailabilityResult inner)
        {
            _inner = inner;
        }

        public string Message => _inner.Message;

        /// <summary>
        /// Stays nullable, so callers must handle null as well as true or false.
        /// </summary>
        public bool? IsAvailable => _inner.IsAvailable;

        public Models.Reason? Reason => _inner.Reason;
    }
}
