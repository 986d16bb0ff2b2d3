namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик обновления компонентов, чьи настройки были загружены с сервера
	/// </summary>
	public class RefreshComponentHandler : Handler
	{
		/// <summary>
		/// Идентификаторы компонентов для обновления(все компоненты, если не указаны)
		/// </summary>
		public string[] ComponentIds { get; set; }
	}
}
