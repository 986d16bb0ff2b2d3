namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик установки в компоненты выбранных строк ошибок
	/// </summary>
	public class SetModelErrorsFromResponseHandler : Handler
	{
		/// <summary>
		/// Идентификатор контекста
		/// </summary>
		public string ContextId { get; set; }
	}
}
