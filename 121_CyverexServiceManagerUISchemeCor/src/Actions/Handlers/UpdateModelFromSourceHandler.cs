using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик сохранения значения из источника значений в модель компонента
/// </summary>
public class UpdateModelFromSourceHandler : Handler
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
	/// Идентификатор контекста, в котором лежит источник модели
	/// </summary>
	[Required]
	public string SourceContextId { get; set; }

	/// <summary>
	/// Идентификатор компонента источника
	/// </summary>
	[Required]
	public string SourceComponentId { get; set; }

	/// <summary>
	/// Имя свойства источника со значением
	/// </summary>
	[Required]
	public string SourceProperty { get; set; }

	/// <summary>
	/// Значение компонента
	/// </summary>
	public string Value { get; set; }

	/// <summary>
	/// Имя свойства у группового компонента(ссылка клика, например), привязанного 
	/// к модели из коллекции по его индексу
	/// </summary>
	public string BindedItemPropertyName { get; set; }
}
