/*
 * Flags enum whose distinct bits let sides combine, for example Top | Left equals 9.
 */
namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

[Flags]
public enum Stick
{
	Top = 1,
	Right = 2,
	Bottom = 4,
	Left = 8
}
