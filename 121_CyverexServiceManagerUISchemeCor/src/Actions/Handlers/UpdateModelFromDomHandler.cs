using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик сохранения значения из DOM в модель компонента
/// </summary>
public class UpdateModelFromDomHandler : Handler
{
	/// <summary>
	/// Идентификатор контекста
	/// </summary>
	public string ContextId { get; set; }

	/// <summary>
	/// Идентификатор компонента
	/// </summary>
	[Required]
	public string ComponentId { get; set; }

	/// <summary>
	/// Имя свойства, которое будет обновлено
	/// </summary>
	[Required]
	public string Property { get; set; }

	/// <summary>
	/// Путь к свойству компонента
	/// </summary>
	[Required]
	public string DomValuePath { get; set; }

	/// <summary>
	/// Суффик для получения измененного значения
	/// </summary>
	public string ValueSuffix { get; set; }
}
