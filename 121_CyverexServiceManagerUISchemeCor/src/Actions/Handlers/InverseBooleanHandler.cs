namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик, инвертируящий значение компонента в модели
/// </summary>
public class InverseBooleanHandler : Handler
{
	/// <summary>
	/// Идентификатор компонента, расположенный в корневом контексте WorkingContext,
	/// значение которого будет инвертировано
	/// </summary>
	public string ComponentId { get; set; }

	/// <summary>
	/// Свойство компонента, которое будет инвертировано. 
	/// По умолчанию Value. Свойство должно быть типа boolean.
	/// </summary>
	public string Property { get; set; }
}
