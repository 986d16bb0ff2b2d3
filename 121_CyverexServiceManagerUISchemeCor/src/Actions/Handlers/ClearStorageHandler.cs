namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик очистки некоторого хранилища
	/// </summary>
	public class ClearStorageHandler : Handler
	{
		/// <summary>
		/// Путь к фрагменту короткого пути в хранилище. Аналог Id свойства схемы для контексте
		/// В случае null очищается всё хранилище
		/// </summary>
		public string Path { get; set; }

		/// <summary>
		/// Указывает куда происходит сохранение данных
		/// </summary>
		public SaveLocations Target { get; set; }
	}
}
