using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Common.Contracts.Dependency;

namespace Cyverex.ServiceManager.Common.Dependency
{
	/// <summary>
	/// The factory service.
	/// </summary>
	/// <typeparam name="TInstance"></typeparam>
	public class Factory<TInstance> : IFactory<TInstance> where TInstance : class
	{
		private readonly IServiceProvider provider;
		private readonly IServiceNameLookup nameLookup;
		private readonly IServiceLookup typeLookup;

		/// <summary>
		/// Represents this class as a service interface.
		/// </summary>
		/// <param name="provider"></param>
		/// <param name="typeLookup"></param>
		/// <param name="nameLookup"></param>
		public Factory(IServiceProvider provider, IServiceLookup typeLookup, IServiceNameLookup nameLookup)
		{
			this.provider = provider;
			this.nameLookup = nameLookup;
			this.typeLookup = typeLookup;
		}

		public TInstance GetInstance()
		{
			// Throws when TInstance has no registration, unlike the named overload which returns
			// null.
			return provider.GetRequiredService<TInstance>();
		}

		/// <summary>
		/// Activates the type directly, so constructor gaps not served by the container are filled
		/// from the given parameters by type.
		/// </summary>
		public TInstance CreateInstance(params object[] parameters)
		{
			var type = typeof(TInstance);
			return CreateInstance(type, parameters);
		}

		public IEnumerable<TInstance> GetInstances()
		{
			return provider.GetServices<TInstance>();
		}

		/// <summary>
		/// Gets an instance of the service as a scoped service.
		/// </summary>
		/// <returns>The scoped service accessor.</returns>
		public IScopedService<TInstance> GetScoped()
		{
			// The caller owns the returned scope and must dispose it to release scoped
			// dependencies.
			return new ScopedService<TInstance>(provider);
		}

		/// <summary>
		/// Gets a named instance of the current service. Null if no 
		/// named instance can be found.
		/// </summary>
		/// <param name="name">The name of the service.</param>
		/// <returns>The named service instance.</returns>
		public TInstance? GetInstance(string name)
		{
			// Null when the name is unknown or the name has no registration for TInstance.
			var serviceType = nameLookup.GetServiceType<TInstance>(name);

			if(serviceType != null)
				return provider.GetService(serviceType) as TInstance;

			return null;
		}

		/// <summary>
		/// Creates a named instance of the current service. 
		/// Appending the passed parameters as an alternative in 
		/// case the dependency injector couldn't generate the entire 
		/// instance.
		/// </summary>
		/// <remarks>
		/// Each instance will be explicitly 'activated', and 
		/// the parameters will fill in the gaps in the constructor parameters 
		/// that have no type binding in the dependency injector.
		/// </remarks>
		/// <param name="name"></param>
		/// <param name="parameters"></param>
		/// <returns></returns>
		public TInstance CreateInstance(string name, params object[] parameters)
		{
			// Unlike GetInstance(name), nothing checks the looked-up type here before it is passed
			// on.
			var serviceType = nameLookup.GetServiceType<TInstance>(name);

			return CreateInstance(serviceType, parameters);
		}

		/// <summary>
		/// Determines whether a named service exists or not.
		/// </summary>
		/// <param name="name">The service name.</param>
		/// <returns>Whether it exists or not.</returns>
		public bool HasNamedService(string name)
		{
			// Names match case-insensitively here, while GetInstance(name) uses a case-sensitive
			// dictionary lookup.
			var result = GetNames().Any(item => item.Equals(name, StringComparison.InvariantCultureIgnoreCase));
			return result;
		}

		/// <summary>
		/// Gets a named instance of the current service as a scoped service.
		/// </summary>
		/// <param name="name">The name of the service.</param>
		/// <returns>The scoped service accessor.</returns>
		public IScopedService<TInstance> GetScoped(string name)
		{
			var type = nameLookup.GetServiceType<TInstance>(name);

			return new ScopedService<TInstance>(provider, type);
		}

		/// <summary>
		/// Enumerates all names within the named service registrar.
		/// </summary>
		/// <returns>The names of all named services.</returns>
		public IEnumerable<string> GetNames()
		{
			return nameLookup.GetNames<TInstance>();
		}

		/// <summary>
		/// Abstract types and interfaces cannot be activated, so the first registered
		/// implementation replaces them; if none is registered the activation call throws.
		/// </summary>
		private TInstance CreateInstance(Type type, params object?[] parameters)
		{
			var typeInfo = type.GetTypeInfo();

			if (typeInfo.IsAbstract)
			{
				var implType = typeLookup.GetServiceImplType(type);

				if (implType != null)
					type = implType;
			}

			return (TInstance)ActivatorUtilities.CreateInstance(provider, type, parameters);
		}
	}
}
