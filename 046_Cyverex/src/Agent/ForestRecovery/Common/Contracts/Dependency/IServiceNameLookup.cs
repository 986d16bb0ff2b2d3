using System;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency
{
    /// <summary>
    /// This interface provides access to service type, implementation type
    /// and named instances.
    /// </summary>
    public interface IServiceNameLookup
    {
        /// <summary>
        /// Resolves the registration for TService that was stored under the given name.
        /// </summary>
        Type GetServiceType<TService>(string name);
        IEnumerable<string> GetNames<TService>();
    }
}
