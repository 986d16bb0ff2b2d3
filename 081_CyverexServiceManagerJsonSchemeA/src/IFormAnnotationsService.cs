/*
 * Contract giving form information for a new object by type, or for an existing one by path.
 */
using System.Threading.Tasks;
using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts
{
    public interface IFormAnnotationsService
    {
        Task<FormInfo> GetNewObjectInfoAsync(string objectType);

        Task<FormInfo> GetExistingObjectInfoAsync(string objectPath);
    }
}
