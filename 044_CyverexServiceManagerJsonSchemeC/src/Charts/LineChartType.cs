/*
 * Chooses between a plain line chart and a stacked one.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Charts;

public enum LineChartType
{
	Line,
	Stacked
}
