using System;
using System.Collections.Generic;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Dependency
{
    /// <summary>
    /// Covers both unnamed and named resolution of one service type.
    /// </summary>
    public interface IFactory<TInstance>
    {
        /// <summary>
        /// Return an unnamed instance based on the T type
        /// </summary>
        /// <returns>The unnamed instance</returns>
        TInstance GetInstance();

        /// <summary>
        /// Return an unnamed instance and pass in some instance factory constructor
        /// parameters.
        /// </summary>
        /// <param name="parameters">The instance constructor parameters</param>
        /// <returns>The unnamed instance, if one exists</returns>
        TInstance CreateInstance(params object[] parameters);

        /// <summary>
        /// Returns all instances instances of Interface Type T
        /// </summary>
        /// <returns>Instances of Interface Type T</returns>
        IEnumerable<TInstance> GetInstances();

        /// <summary>
        /// Return an instance based on the T type and a name of the
        /// object you want returned such as an IP address.
        /// </summary>
        /// <param name="name">The name of the object. Usually a key</param>
        /// <returns>An instance gransient or singleton that was resolved by the factory</returns>
        TInstance GetInstance(string name);

        /// <summary>
        /// Return an instance and pass in some instance factory constructor
        /// parameters.
        /// </summary>
        /// <param name="parameters">The instance constructor parameters</param>
        /// <returns>An instance transient or singleton that was resolved by the factory</returns>
        TInstance CreateInstance(string name, params object[] parameters);

        /// <summary>
        /// Determines if a service has been registered as a named instance.
        /// </summary>
        /// <param name="name">
        /// The name to lookup.
        /// </param>
        /// <returns>
        /// Return true if the service has been registered as a named instance.
        /// </returns>
        bool HasNamedService(string name);

        /// <summary>
        /// Creates a new scoped instance of type TInstance.
        /// <para>
        /// Everytime this method is called it creates
        /// a new container scope. Always dispose the return
        /// scoped instnace.
        /// </para>
        /// </summary>
        /// <returns>A new scoped instance of TInstance</returns>
        IScopedService<TInstance> GetScoped();

        /// <summary>
        /// Creates a new scoped instance of type TInstance with a key.
        /// <para>
        /// Everytime this method is called it creates
        /// a new container scope. Always dispose the return
        /// scoped instnace.
        /// </para>
        /// </summary>
        /// <returns>A new scoped instance of TInstance</returns>
        IScopedService<TInstance> GetScoped(string name);

        /// <summary>
        /// Returns names associated with service.
        /// </summary>
        /// <returns>Names associated with a service</returns>
        IEnumerable<string> GetNames();
    }

    /// <summary>
    /// Disposing releases the scope that produced Instance, so Instance should not be used after
    /// Dispose.
    /// </summary>
    public interface IScopedService<TInstance> : IDisposable
    {
        TInstance Instance { get; }
    }
}
