/*
 * Maps job trait sets to job managers by the traits' name, and indexes schema entity types so a
 * manager can be found from a rule, instance or action type. The constructor builds every index
 * once, while managers are created lazily through the injected factory on first access. Lookups by
 * type go from type to traits name to manager.
 */
namespace Cyverex.ServiceManager.Jobs
{
    using System.Linq;
    using Cyverex.ServiceManager.Common.Contracts.Dependency;
    using Cyverex.ServiceManager.Jobs.Contracts;
    using Cyverex.ServiceManager.Schema.Contracts;
    using Microsoft.OData.Edm;
    using MoreLinq;

    public class JobManagerFactory : IJobManagerFactory
    {
        /// <summary>
        /// Keyed by traits name, with a null name stored as the empty string; TryAdd keeps the
        /// first traits seen for a duplicate name.
        /// </summary>
        private readonly Dictionary<string, Lazy<IJobManager>> managers = new ();
        private readonly Dictionary<IEdmEntityType, string> jobTypes = new ();
        private readonly Dictionary<IEdmEntityType, string> instanceTypes = new ();
        private readonly Dictionary<IEdmEntityType, string> actionTypes = new ();

        public JobManagerFactory(
            ISchema schema,
            IFactory<IJobTraits> jobTraitsFactory,
            IFactory<IJobManager> managerFactory)

        {
            foreach (var traits in jobTraitsFactory.GetInstances())
            {
                this.managers.TryAdd(traits.Name ?? string.Empty, new Lazy<IJobManager>(() => managerFactory.CreateInstance(traits)));

                // Registers the named type and the types from its hierarchy under this traits'
                // name. An empty name or a type the schema does not know adds nothing, and a type
                // already claimed by earlier traits keeps its first owner.
                void mapJobTypes(string typeName, Dictionary<IEdmEntityType, string> types)
                {
                    if (string.IsNullOrEmpty(typeName))
                    {
                        return;
                    }

                    var entityType = schema.GetEntityType(typeName);

                    if (entityType is not null)
                    {
                        schema.GetTypeHierarchy(entityType, true)
                              .OfType<IEdmEntityType>()
                              .ForEach(type => types.TryAdd(type, traits.Name));
                    }
                }

                mapJobTypes(traits.JobType, this.jobTypes);
                mapJobTypes(traits.InstanceType, this.instanceTypes);
                mapJobTypes(traits.ActionType, this.actionTypes);
            }
        }

        public IJobManager Get(string? name = null)
        {
            this.managers.TryGetValue(name ?? string.Empty, out var manager);
            return manager.Value;
        }

        /// <summary>
        /// Enumerating forces creation of every manager not yet built.
        /// </summary>
        public IEnumerable<IJobManager> GetAll() => this.managers.Values.Select(o => o.Value);

        public IJobManager? GetByRuleType(IEdmEntityType type) => this.GetByType(type, this.jobTypes);

        public IJobManager? GetByInstanceType(IEdmEntityType type) => this.GetByType(type, this.instanceTypes);

        public IJobManager? GetByActionType(IEdmEntityType type) => this.GetByType(type, this.actionTypes);

        /// <summary>
        /// Only types present in the map built at construction resolve; any other type returns
        /// null.
        /// </summary>
        public IJobManager? GetByType(IEdmEntityType type, Dictionary<IEdmEntityType, string> types)
        {
            if (types.TryGetValue(type, out var name))
            {
                return this.Get(name);
            }

            return null;
        }

        public bool IsActionType(IEdmEntityType type) => this.actionTypes.ContainsKey(type);

        public bool IsInstanceType(IEdmEntityType type) => this.instanceTypes.ContainsKey(type);
    }
}
