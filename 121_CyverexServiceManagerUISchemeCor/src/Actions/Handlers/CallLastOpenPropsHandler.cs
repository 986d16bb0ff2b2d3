namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик обращения к свойствам, которые был открыты в предыдущем ControlWindow/ControlContainer
	/// Используется, когда нужно передать аргументом в обработчик, указанный как children предыдущего обработчика.
	/// Пример использования можно увидеть в ~/schemes/aside_context_filter/content.js и в ~/schemes/save_filter_form/content.js
	/// </summary>
	public class CallLastOpenPropsHandler : Handler
	{
		/// <summary>
		/// Идентификатор контекста в котором будут сохранены параметры обработчика
		/// содержит ключ "ид первого атрибута схемы в контексте вызова" + "Actions" в контекст
		/// </summary>
		public string CallContextId { get; set; }
	}
}
