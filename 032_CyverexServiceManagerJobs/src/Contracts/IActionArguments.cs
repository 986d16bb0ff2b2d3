/*
 * Declares how a graph object of arguments is applied to action configurations, either to a whole
 * sequence or to one action.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.Jobs.Contracts;

public interface IActionArguments
{
		void UpdateActions(IEnumerable<actionConfig> actions, GraphObject args);
		void UpdateAction(actionConfig action, GraphObject args);
}
