/*
 * Takes an IRequestPath and a RequestContext and returns an IRequestPath.
 */
using Cyverex.ServiceManager.Service.Contracts;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    public interface IPathTransformer
    {
        IRequestPath Transform(IRequestPath path, RequestContext context);
    }
}
