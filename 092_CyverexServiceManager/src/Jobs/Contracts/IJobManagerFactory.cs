/*
 * Picks an IJobManager by name, where the name defaults to null, or by the OData EDM entity type
 * of a rule, instance or action. The two boolean checks test an entity type without returning a
 * manager.
 */
using System.Collections.Generic;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobManagerFactory
    {
        IJobManager Get(string name = null);

        IEnumerable<IJobManager> GetAll();

        IJobManager GetByRuleType(IEdmEntityType type);

        IJobManager GetByInstanceType(IEdmEntityType type);

        IJobManager GetByActionType(IEdmEntityType type);

        bool IsActionType(IEdmEntityType type);

        bool IsInstanceType(IEdmEntityType type);
    }
}
