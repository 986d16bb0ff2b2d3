/*
 * Named font weights, ordered from lightest to heaviest.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Styles;

public enum FontWeight
{
	Light,
	Normal,
	Medium,
	SemiBold,
	Bold,
	ExtraBold,
	UltraBold
}
