/*
 * Returns an OData EDM model through a single synchronous method.
 */
using Microsoft.OData.Edm;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IMsGraphSchema
{
	IEdmModel GetModel();
}
