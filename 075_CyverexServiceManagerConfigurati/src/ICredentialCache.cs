/*
 * Declares an asynchronous lookup that returns a connection credential for a credential ID.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Configuration.Contracts;

public interface ICredentialCache
{
    Task<connectionCredential> GetCredentialAsync(string credentialId);
}
