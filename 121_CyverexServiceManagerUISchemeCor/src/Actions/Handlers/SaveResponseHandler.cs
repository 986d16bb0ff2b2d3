namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик, позволяющий при успешном ответе от сервера
	/// добавить содержимое в хранилище
	/// </summary>
	public class SaveResponseHandler : Handler
	{
		/// <summary>
		/// Идентификатор значения, которое сохраняется в хранилище
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// Тип хранилища
		/// </summary>
		public SaveLocations Target { get; set; }
	}
}
