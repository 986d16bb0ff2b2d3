/*
 * Works out objectLocation arrays for a GraphObject entity, either against a request path, on its
 * own, or at tenant level. It also applies a history record, lists location dependencies, and
 * derives GraphObject updates from a history record and an entity. The using alias pins
 * objectLocation to the Schema models type.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System.Collections.Generic;
using System.Threading.Tasks;
using objectLocation = Cyverex.ServiceManager.Schema.Contracts.Models.objectLocation;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IObjectLocationService
{
	Task<objectLocation[]> GetLocationsAsync(IRequestPath path, GraphObject entity);
	Task<objectLocation[]> GetLocationsAsync(GraphObject entity);
	Task<objectLocation[]> GetTenantLocationAsync(GraphObject entity);
	Task UpdateAsync(GraphObject historyRecord);
	IEnumerable<LocationDependency> GetLocationDependencies();
	Task<IEnumerable<GraphObject>> GetLocationUpdatesAsync(Schema.Contracts.Models.historyRecord historyRecord, GraphObject entity);
}
