/*
 * Registers every concrete subclass of AgentAction in the running assembly as a transient
 * AgentAction service. Resolving IEnumerable<AgentAction> then yields one fresh instance of each.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Reflection;

namespace Cyverex.Agent.ForestRecovery
{
	public static class AgentActionExtension
	{
		public static IServiceCollection AddAgentActions(this IServiceCollection services)
		{
			var executingAssembly = Assembly.GetExecutingAssembly();
			var actionTypes = executingAssembly
				.GetTypes()
				.Where(t => t.IsSubclassOf(typeof(AgentAction)) && !t.IsAbstract);

			foreach (var actionType in actionTypes)
			{
				services.AddTransient(typeof(AgentAction), actionType);
			}
			return services;
		}
	}
}
