namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Компонент элемент массива Items, FarItems SubMenuProps
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/contextualmenu
	/// </summary>
	public class ContextualMenuProps
	{
		/// <summary>
		/// Код команды
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// Иконка
		/// </summary>
		public string IconName { get; set; }

		/// <summary>
		/// Отображаемый текст
		/// </summary>
		public string Text { get; set; }
	}
}
