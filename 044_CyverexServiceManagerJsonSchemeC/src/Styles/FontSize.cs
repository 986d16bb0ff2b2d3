namespace Cyverex.ServiceManager.JsonScheme.Contracts.Styles;

/// <param name="Tiny">11px. default for toggles, meters, and portrait personas</param>
/// <param name="XSmall">12px. meters</param>
/// <param name="Small">13px. Most text; default for callout title, groupheader, DetailsList headers and rows, character count, and many others</param>
/// <param name="SmallPlus">15px. Default for MessageBar title</param>
/// <param name="Medium">17px. Default for BNA panel title and NavHeader.PageTitle; h5 for Red Carpet</param>
/// <param name="MediumPlus">17px. Default for Theme</param>
/// <param name="Large">20px. h4 for Red Carpet</param>
/// <param name="XLarge">21px. h4 for Red Carpet</param>
/// <param name="XxLarge">24px. h3 for Red Carpet</param>
/// <param name="Mega">42px. h2 for Red Carpet</param>
public enum FontSize
{
	/// <summary>
	/// Sizes run from smallest to largest, except MediumPlus, whose listed size equals Medium.
	/// Ordinals 0 to 9 change if members are reordered.
	/// </summary>
	Tiny,
	XSmall,
	Small,
	SmallPlus,
	Medium,
	MediumPlus,
	Large,
	XLarge,
	XxLarge,
	Mega
}
