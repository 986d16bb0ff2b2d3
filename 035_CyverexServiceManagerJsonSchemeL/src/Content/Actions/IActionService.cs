/*
 * Contract for building the JSON form of an action from its path.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Content.Actions;

public interface IActionService
{
    Task<JsonForm> GetAsync(string schemePath);
}
