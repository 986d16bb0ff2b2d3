/*
 * Declares per-entity-set lookups of a name and a default column list.
 */
using Cyverex.ServiceManager.Provider.Contracts.Query;

namespace Cyverex.ServiceManager.Reporting;

public interface IReportAnnotationHelper
{
	string GetEntitySetName(IRequestPath entitySet);
	string[] GetDefaultColumns(IRequestPath entitySet);
}
