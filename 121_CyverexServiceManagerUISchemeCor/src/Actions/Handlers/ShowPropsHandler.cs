namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик показа формы с параметрами поиска
	/// </summary>
	public class ShowPropsHandler : Handler { }
}
