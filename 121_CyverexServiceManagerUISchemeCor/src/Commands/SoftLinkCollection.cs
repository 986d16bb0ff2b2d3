using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.UIScheme.Core.Commands;

/// <summary>
/// Коллекция ссылочных объектов
/// </summary>
public class SoftLinkCollection : UIComponent
{
	/// <summary>
	/// Заголовок коллекции
	/// </summary>
	public string Label { get; set; }

	/// <summary>
	/// Текст всплывающей подсказки
	/// </summary>
	public string Tooltip { get; set; }

	/// <summary>
	/// Ссылочные объекты
	/// </summary>
	public softLink[] Items { get; set; }
}
