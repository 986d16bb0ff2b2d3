using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик сохранения настроек компонента
/// </summary>
public class SaveSettingsHandler : Handler
{
	/// <summary>
	/// Идентификатор контекста, в котором располагается источник сохраняемых значений
	/// </summary>
	public string SourceContextId { get; set; }

	/// <summary>
	/// Идентификатор источника сохраняемых значений
	/// </summary>
	public string SourceComponentId { get; set; }

	/// <summary>
	/// Свойство компонента, с которого будет скопировано значение
	/// </summary>
	public string[] SourceProperties { get; set; }

	/// <summary>
	/// Ключ, по которому выполняется сохранение значения
	/// </summary>
	[Required]
	public string Key { get; set; }

	/// <summary>
	/// Значение, которое сберегается
	/// </summary>
	public object Value { get; set; }
}
