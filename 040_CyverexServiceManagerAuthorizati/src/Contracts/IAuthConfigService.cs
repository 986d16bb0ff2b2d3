/*
 * Contract for validating and then applying authentication settings passed as a GraphObject.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Authorization.Contracts;

public interface IAuthConfigService
{
	Task ConfigureAsync(GraphObject settings);

	Task ValidateAsync(GraphObject settings);
}
