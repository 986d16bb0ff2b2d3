namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Ошибки формата значения
	/// </summary>
	public class ValidationErrors
	{
		/// <summary>
		/// Сообщение об ошибке незаполненного обязательного поля
		/// </summary>
		public string Required { get; set; }

		/// <summary>
		/// Сообщение об ошибке несоответсвия регулярному выражению
		/// </summary>
		public string Pattern { get; set; }
	}
}
