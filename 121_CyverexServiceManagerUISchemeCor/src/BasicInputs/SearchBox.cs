using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

/// <inheritdoc />
public class SearchBox : UIComponent
{
	/// <summary>
	/// Подсказка
	/// </summary>
	public string Placeholder { get; set; }

	/// <summary>
	/// Признак отключенности поиска
	/// </summary>
	public bool Disabled { get; set; }

	/// <summary>
	/// Id компонента GridView, в который поступают изменения фильтра с сервера
	/// </summary>
	public string GridId { get; set; }

	/// <summary>
	/// Параметр поиска
	/// </summary>
	public string Value { get; set; }

	/// <summary>
	/// Время debounce, для которого ожиданиваются floating пользовательского ввода
	/// </summary>
	public int DebounceMs { get; set; }

	/// <summary>
	/// Action, вызываемый при выполнения поиска
	/// </summary>
	public UIAction Action { get; set; }
}
