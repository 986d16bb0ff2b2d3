using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Компонент Label
	/// </summary>
	public class Label : UIComponent
	{
		/// <summary>
		/// Заголовок
		/// </summary>
		[Required]
		public string Text { get; set; }

		/// <summary>
		/// Описание для всплывающей подсказки по наведению на заголовок.
		/// Если не задано - то всплывающая подсказка не выводится.
		/// </summary>
		public string Tooltip { get; set; }

		/// <summary>
		/// Обязательность того, что поле имеет значение. При незаполнении поля при сохранении
		/// объекта будет выведена ошибка и сохранение не произойдёт.
		/// </summary>
		public bool? Required { get; set; }

		/// <summary>
		/// Признак того, что в данном контексте надпись и её содержимое будут блокированы.
		/// </summary>
		public bool? Disabled { get; set; }

		/// <summary>
		/// Идентификатор компонента, для которого заголовок является label-ом.
		/// Этот атрибут используется для поддержки спец. возможностей(accessibility)
		/// ПФ позволяющих использовать утилиты для чтения текста отображаемого в браузере.
		/// </summary>
		public string HtmlFor { get; set; }

		/// <summary>
		/// Обязательно при использовании inputGroup.
		/// Идентификатор компонента, значение которого и нужно копировать.
		/// </summary>
		public string TargetComponentId { get; set; }

		/// <summary>
		/// Обязательно при использовании inputGroup.
		/// Признак необходимости показать кнопку копирования содержимого компонента.
		/// </summary>
		public bool? ShowCopyButton { get; set; } = true;
	}
}
