/*
 * Registers job action implementations as transient IJobAction services, passing the objectType
 * string of their action configuration type to the registration. That string comes from the
 * caller, from a configuration type argument, or from the generic argument of the closed
 * JobActionBase<> that the implementation derives from. CheckConfigObjectType creates a throwaway
 * instance of the configuration type to read its objectType.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Jobs;
using System.Linq;

namespace Cyverex.ServiceManager.Jobs.Contracts.Extensions
{
	public static class ServiceCollectionExtension
	{
		// Add JobAction extender using full type name of action configuration object
		public static IServiceCollection AddJobAction<T>(this IServiceCollection services, string actionConfigTypeName)
			where T : class, IJobAction
		{
			return services.AddTransient<IJobAction, T>(actionConfigTypeName);
		}

		// Add JobAction extender using type of action configuration object
		public static IServiceCollection AddJobAction<T, A>(this IServiceCollection services)
			where T : class, IJobAction
			where A : actionConfig, new()
		{
			var actionConfigTypeName = CheckConfigObjectType(typeof(A));
			return services.AddTransient<IJobAction, T>(actionConfigTypeName);
		}

		// Add JobAction extender using type of action configuration object
		public static IServiceCollection AddJobAction<T>(this IServiceCollection services)
			where T : class, IJobActionImpl
		{
			var actionImplType = typeof(T);
			var jobActionBase = typeof(JobActionBase<>);

			Type GetActionConfigType(Type derived)
			{
				// Walks up the inheritance chain, and the first generic base built from
				// JobActionBase<> decides the result, giving null if its argument is not an
				// actionConfig.
				for (; derived != null && derived != typeof(object); derived = derived.BaseType)
				{
					if (derived.IsGenericType && jobActionBase == derived.GetGenericTypeDefinition())
					{
						var genericArg = derived.GetGenericArguments()?.FirstOrDefault();
						if (genericArg is not null && typeof(actionConfig).IsAssignableFrom(genericArg))
						{
							return genericArg;
						}
						return null;
					}
				}
				return null;
			}

			var actionConfigTypeName = CheckConfigObjectType(GetActionConfigType(actionImplType));

			return services.AddTransient(typeof(IJobAction), actionImplType, actionConfigTypeName);
		}

		// Creates empty instance and returns object name.
		static string CheckConfigObjectType(Type actionConfigType)
		{
			// The configuration type needs a public parameterless constructor, and a null type
			// makes Activator.CreateInstance throw ArgumentNullException.
			var actionConfig = Activator.CreateInstance(actionConfigType) as actionConfig;
			return actionConfig.objectType;
		}
	}
}
