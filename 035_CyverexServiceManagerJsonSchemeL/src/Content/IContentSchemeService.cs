/*
 * Contract that returns the content scheme for a path and exposes a scheme request context.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.JsonScheme.Logic.Content;

public interface IContentSchemeService
{
    Task<ContentScheme> GetAsync(string path);

    ISchemeRequestContext Context { get; }
}
