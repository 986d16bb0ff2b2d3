namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик сохранения в компонент в модели значения из ключа команды или 
	/// из клиентски сохраненных данных, связанных с командой
	/// </summary>
	public class MenuItemSelectedHandler : UpdateModelHandler
	{
		/// <summary>
		/// Ключ выбранного события
		/// </summary>
		public object Key { get; set; }
	}
}
