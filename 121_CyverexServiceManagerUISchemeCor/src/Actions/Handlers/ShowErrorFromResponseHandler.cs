using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик вывода ошибки из ответа сервера
	/// </summary>
	public class ShowErrorFromResponseHandler : Handler
	{
		/// <summary>
		/// Имя свойства для вывода информации об ошибке
		/// </summary>
		[Required]
		public string BodyProperty { get; set; }
	}
}
