using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик сохранения в компонент значения из источника данных
	/// </summary>
	public class UpdateModelWithResponseHandler : Handler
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
		/// Ключ, по которому в ответе будет найдено значение
		/// </summary>
		[Required]
		public string BodyProperty { get; set; }
	}
}
