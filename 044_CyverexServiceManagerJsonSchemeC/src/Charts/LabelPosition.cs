/*
 * Lists the two sides where a chart label can be placed.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Charts;

public enum LabelPosition
{
	Bottom,
	Left
}
