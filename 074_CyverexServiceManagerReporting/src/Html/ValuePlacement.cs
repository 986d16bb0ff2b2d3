/*
 * Names the three positions a value may take: cell, expanded or details.
 */
namespace Cyverex.ServiceManager.Reporting.Html;

internal enum ValuePlacement
{
	Cell,
	Expanded,
	Details,
}
