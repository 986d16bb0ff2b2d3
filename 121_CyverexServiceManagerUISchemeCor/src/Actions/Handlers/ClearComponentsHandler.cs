using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик очистки значения компонента в модели
	/// </summary>
	public class ClearComponentsHandler : Handler
	{
		/// <summary>
		/// Идентификатор контекста работы с данными
		/// </summary>
		public string ContextId { get; set; }

		/// <summary>
		/// Идентификатор компонента, в котором сбросится значение
		/// </summary>
		[Required]
		public string ComponentId { get; set; }
	}
}
