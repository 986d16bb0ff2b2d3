using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Чекбокс
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/checkbox
	/// </summary>
	public class Checkbox : UIComponent
	{
		/// <summary>
		/// Надпись рядом с чекбоксом
		/// </summary>
		[Required]
		public string Label { get; set; }

		/// <summary>
		/// Значение чекбокса
		/// </summary>
		public bool? Value { get; set; }

		/// <summary>
		/// Структуру зависящую от данного компонента, выступающую
		/// как этот компонент
		/// </summary>
		public object Data { get; set; }

		/// <summary>
		/// Признак блокировки.
		/// </summary>
		public bool? Disabled { get; set; }

		/// <summary>
		/// Текст подсказки
		/// </summary>
		public string Tooltip { get; set; }
	}
}
