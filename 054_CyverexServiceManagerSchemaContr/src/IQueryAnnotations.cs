/*
 * Reports readiness and asynchronously returns query property annotations for a target type name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IQueryAnnotations
    {
        bool IsReady();

        Task<IEnumerable<QueryPropAnnotation>> GetTypeAnnotationsAsync(string targetType);
    }
}
