using System;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Common.Contracts.Dependency;

namespace Cyverex.ServiceManager.Common.Dependency
{
	/// <summary>
	/// Represents an instance of a service with a service scope 
	/// over the instance. You must call <see cref="IDisposable.Dispose"/> 
	/// when completed to service the instance.
	/// </summary>
	/// <typeparam name="TInstance"></typeparam>
	public sealed class ScopedService<TInstance> : IScopedService<TInstance> where TInstance : class
	{
		IServiceScope? scope;
		Type type;

		/// <summary>
		/// Represents an instance of a service with a service scope 
		/// over the instance.
		/// </summary>
		/// <param name="provider"></param>
		public ScopedService(IServiceProvider provider)
		{
			this.scope = provider.CreateScope();
			this.type = typeof(TInstance);

			// The instance is resolved from the new scope, so its scoped dependencies live until
			// Dispose.
			Instance = (TInstance)scope.ServiceProvider.GetRequiredService(type);
		}

		/// <summary>
		/// Represents an instance of a service with a service scope 
		/// over the instance.
		/// </summary>
		/// <param name="provider"></param>
		/// <param name="typeImplementation"></param>
		public ScopedService(IServiceProvider provider, Type typeImplementation)
		{
			this.scope = provider.CreateScope();
			// Resolves the given type from the scope; it must be registered under that exact type
			// and castable to TInstance.
			this.type = typeImplementation;

			Instance = (TInstance)scope.ServiceProvider.GetRequiredService(type);
		}

		public void Dispose()
		{
			// Clearing the field makes repeated Dispose calls harmless.
			scope?.Dispose();
			scope = null;
		}

		public TInstance Instance { get; }
	}
}
