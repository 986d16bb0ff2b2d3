using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик извлечения навигационных ссылок из ответа сервера
	/// </summary>
	public class ExtractNavLinksHandler : Handler
	{
		/// <summary>
		/// Имя свойства в объекте ответа с массивом ссылок
		/// </summary>
		[Required]
		public string BodyProperty { get; set; }
	}
}
