using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions
{
	/// <summary>
	/// Выполнение Handler на UI в одиночку(не комбинируется)
	/// </summary>
	public class ClickAction: UIAction
	{
		/// <summary>
		/// Обработчик
		/// </summary>
		public Handler Handler { get; set; }
	}
}
