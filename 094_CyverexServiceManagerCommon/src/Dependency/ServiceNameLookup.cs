/*
 * Builds a two-level index from the collection's NamedDescriptor entries, keyed first by name and
 * then by service type, giving the implementation type. Factory<TInstance> uses it to resolve,
 * create, scope and list named services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Common.Dependency
{
	/// <summary>
	/// Represents a service lookup facility for named services.
	/// </summary>
	public sealed class ServiceNameLookup : IServiceNameLookup
	{
		/// <summary>
		/// Name keys use the default comparer, so lookups here match the name's case exactly.
		/// </summary>
		private readonly Dictionary<string, Dictionary<Type, Type>> types = new Dictionary<string, Dictionary<Type, Type>>();

		public ServiceNameLookup(IServiceCollection collection)
		{
			foreach (var serviceStack in collection.OfType<NamedDescriptor>())
			{
				if (!types.TryGetValue(serviceStack.Name, out var map))
				{
					map = new Dictionary<Type, Type>();
					types.Add(serviceStack.Name, map);
				}

				// Registering the same name for the same service type twice makes Add throw while
				// the lookup is being constructed.
				map.Add(serviceStack.ServiceType, serviceStack.ImplementationType!);
			}
		}

		public Type? GetServiceType<TService>(string name)
		{
			if (!types.TryGetValue(name, out var map))
				return null;

			// Yields null when the name exists but has no entry for this service type.
			map.TryGetValue(typeof(TService), out var value);
			return value;
		}

		public IEnumerable<string> GetNames<TService>()
		{
			var serviceType = typeof(TService);
			// Evaluated lazily, listing each name that has at least one registration for this
			// service type.
			return types
				.Where(item => item.Value.Any(subItem => subItem.Key == serviceType))
				.Select(item => item.Key);
		}
	}
}
