namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// LG Large screen
/// MD Medium screen
/// SM Small screen
/// XS extra small
/// XX extra extra small
/// </summary>
public enum ScreenWidth
{
	/// <summary>
	/// Large
	/// </summary>
	Lg,

	/// <summary>
	/// Medium
	/// </summary>
	Md,

	/// <summary>
	/// Small
	/// </summary>
	Sm,

	/// <summary>
	/// Extra small
	/// </summary>
	Xs,

	/// <summary>
	/// Extra Extra small
	/// </summary>
	Xxs,
}
