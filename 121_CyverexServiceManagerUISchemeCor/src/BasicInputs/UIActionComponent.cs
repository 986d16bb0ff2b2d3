using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

/// <summary>
/// Базовый класс компонента, поведение которого определяется Action
/// </summary>
public abstract class UIActionComponent : UIComponent
{
	/// <summary>
	/// Обработчик события
	/// </summary>
	public UIAction Action { get; set; }
}
