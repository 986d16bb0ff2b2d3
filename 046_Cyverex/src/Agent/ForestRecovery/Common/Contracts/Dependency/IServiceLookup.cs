using System;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency
{
    /// <summary>
    /// Allows getting implementation types based on types
    /// and service types.
    /// </summary>
    public interface IServiceLookup
    {
        /// <summary>
        /// Maps a service type to the type registered to implement it.
        /// </summary>
        Type GetServiceImplType<TService>();
        Type GetServiceImplType(Type serviceType);
        /// <summary>
        /// A service type can have several registrations, so this returns all of them.
        /// </summary>
        IEnumerable<Type> GetServiceImplTypes<TService>();
    }
}
