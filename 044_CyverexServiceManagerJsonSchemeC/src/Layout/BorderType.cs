/*
 * Chooses how a bordered element is drawn: thin line or shadow.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

public enum BorderType
{
	Thin,
	Shadow
}
