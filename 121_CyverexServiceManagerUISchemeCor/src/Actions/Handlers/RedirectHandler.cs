namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик, перенаправляющий пользователя на указанную страницу
	/// </summary>
	public class RedirectHandler : Handler
	{
		/// <summary>
		/// Полный путь формы - http://host/`path`
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// Признак открытия формы в новом окне браузера
		/// </summary>
		public bool NewWindow { get; set; }
	}
}
