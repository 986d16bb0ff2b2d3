/*
 * Holds named theme strings that can be assigned to a button's Theme.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

public sealed class ButtonThemes
{
	public const string ExternalLink = "externalLink";
}
