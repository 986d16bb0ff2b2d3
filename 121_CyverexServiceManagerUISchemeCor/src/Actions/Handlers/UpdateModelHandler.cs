using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик сохранения в компонент значения
	/// </summary>
	public class UpdateModelHandler : Handler
	{
		/// <summary>
		/// Идентификатор контекста работы с данными
		/// </summary>
		public string ContextId { get; set; }

		/// <summary>
		/// Идентификатор компонента, в котором сохраняется значение
		/// </summary>
		[Required]
		public string ComponentId { get; set; }

		/// <summary>
		/// Свойство компонента, в которое будет сохранено значение
		/// </summary>
		[Required]
		public string Property { get; set; }

		/// <summary>
		/// Значение, которое сохраняется в модели
		/// </summary>
		[Required]
		public object Value { get; set; }
		
		/// <summary>
		/// Указывает необходимость получения id объекта для установки значения
		/// используется когда значение в модель устанавливается не по нажатию в галерею
		/// а именно по идентификатору
		/// </summary>
		public bool BindToClickedItem { get; set; }
	}
}
