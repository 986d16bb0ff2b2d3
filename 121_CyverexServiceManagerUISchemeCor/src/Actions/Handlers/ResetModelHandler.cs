using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик сброса значения компонента
/// </summary>
public class ResetModelHandler : Handler
{
	/// <summary>
	/// Идентификатор контекста. Все компоненты находятся в основном контексте
	/// </summary>
	public string ContextId { get; set; }

	/// <summary>
	/// Идентификатор компонента
	/// </summary>
	[Required]
	public string ComponentId { get; set; }
}
