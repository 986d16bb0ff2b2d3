using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик добавления модели компонента к массиву компонента(для PartlyEditableGrid)
/// </summary>
public class AddModelToListHandler : Handler
{
	/// <summary>
	/// Идентификатор компонента, который будет добавлен
	/// </summary>
	[Required]
	public string ComponentId { get; set; }

	/// <summary>
	/// Идентификатор контекста, список моделей из которого будет обновлен добавленным значением
	/// </summary>
	[Required]
	public string TargetContextId { get; set; }

	/// <summary>
	/// Идентификатор компонента(списка), который содержит массив значений для обновления
	/// </summary>
	[Required]
	public string TargetComponentId { get; set; }

	/// <summary>
	/// Имя свойства в модели компонента, которое будет обновлено
	/// </summary>
	[Required]
	public string TargetProperty { get; set; }
}
