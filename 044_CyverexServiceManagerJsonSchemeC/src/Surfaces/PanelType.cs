using Cyverex.ServiceManager.JsonScheme.Contracts.Utilities;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Surfaces;

/// <summary>
/// The type (size and position) of a panel.
/// </summary>
public enum PanelType
{
	/// <summary>
	/// 20% width, fluid width
	/// </summary>
	SmallFluid,

	/// <summary>
	/// Small panel where cancel (close) buttons are on the far side, 40px
	/// </summary>
	SmallFixedFar,

	/// <summary>
	/// Small panel where cancel (close) buttons are on the near side, 40px
	/// </summary>
	SmallFixedNear,

	/// <summary>
	/// 48px fixed width
	/// </summary>
	Medium,

	/// <summary>
	/// 40% width, fluid width
	/// </summary>
	Large,

	/// <summary>
	/// Floating style, 644px fixed width
	/// </summary>
	LargeFixed,

	/// <summary>
	/// 80% width, fluid width
	/// </summary>
	ExtraLarge,

	/// <summary>
	/// Custom width, define width with customWidth, max-width is 100vw, min-width is 40px
	/// </summary>
	Custom,

	/// <summary>
	/// Custom width, cancel icon on the near side, define width with customWidth, max-width is 100vw, min-width is 40px
	/// </summary>
	CustomNear
}
