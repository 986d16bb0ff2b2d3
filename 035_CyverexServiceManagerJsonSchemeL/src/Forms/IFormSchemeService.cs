/*
 * Contract for form schemes: a new-object form by type, an edit form by object path, and a form
 * for one property set of an object.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Forms;

public interface IFormSchemeService
{
    Task<Scheme> GetNewFormAsync(string objectType);

    Task<Scheme> GetEditFormSchemeAsync(string objectPath);

    Task<JsonForm> GetPropertySetFormAsync(string objectPath, string propertySet);
}
