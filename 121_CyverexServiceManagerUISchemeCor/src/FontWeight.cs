namespace Cyverex.ServiceManager.UIScheme.Core;

/// <summary>
/// Вес шрифта
/// </summary>
public enum FontWeight
{
	/// <summary>
	/// Обычный шрифт
	/// </summary>
	Normal,

	/// <summary>
	/// Жирный шрифт
	/// </summary>
	Bold
}
