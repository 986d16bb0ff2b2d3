/*
 * Declares a processor that registers IGraphConverter and IGraphFilter handlers against a term,
 * with an optional scope. It then applies them to one GraphObject or to a sequence, either
 * synchronously or asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IAnnotationProcessor
    {
        void Register(IGraphConverter converter, string term, string scope = null);

        void Register(IGraphFilter filter, string term, string scope = null);

        Task<GraphObject> ApplyAsync(GraphObject input);

        Task<IEnumerable<GraphObject>> ApplyAsync(IEnumerable<GraphObject> input);

        GraphObject Apply(GraphObject input);

        IEnumerable<GraphObject> Apply(IEnumerable<GraphObject> input);
    }
}
