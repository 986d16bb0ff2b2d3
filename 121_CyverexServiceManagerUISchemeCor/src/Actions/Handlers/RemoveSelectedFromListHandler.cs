using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик удаления выбранных элементов из списка в компоненте PartlyEditableGrid
/// </summary>
public class RemoveSelectedFromListHandler : Handler
{
	/// <summary>
	/// Идентификатор контекста, список моделей из которого будет обновлен без выбранных значений
	/// </summary>
	[Required]
	public string ContextId { get; set; }

	/// <summary>
	/// Идентификатор компонента(списка), из которого будут удалены выбранные значения
	/// </summary>
	[Required]
	public string ComponentId { get; set; }

	/// <summary>
	/// Имя свойства в модели компонента, из которого будут удалены выбранные значения
	/// </summary>
	[Required]
	public string Property { get; set; }
}
