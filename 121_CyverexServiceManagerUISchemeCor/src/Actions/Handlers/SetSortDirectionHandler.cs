using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик установки направления сортировки в компоненте Grid.
/// </summary>
public class SetSortDirectionHandler : Handler
{
	/// <summary>
	/// Идентификатор компонента Grid, для которого устанавливается направление сортировки
	/// </summary>
	[Required]
	public string ComponentId { get; set; }
}
