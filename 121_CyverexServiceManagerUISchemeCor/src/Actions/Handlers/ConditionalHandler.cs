using Cyverex.ServiceManager.UIScheme.Core.Actions.Conditions;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик, предварительно проверяющий условие
/// </summary>
public class ConditionalHandler : Handler
{
	/// <summary>
	/// Условие
	/// </summary>
	public Condition Condition { get; set; }

	/// <summary>
	/// Обработчик
	/// </summary>
	public Handler Handler { get; set; }
}
