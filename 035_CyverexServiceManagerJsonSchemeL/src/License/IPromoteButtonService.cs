/*
 * Contract that asynchronously supplies a single promote button.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.License;

public interface IPromoteButtonService
{
    Task<Button> Get();
}
