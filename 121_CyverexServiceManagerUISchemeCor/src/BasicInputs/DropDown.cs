using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Компонент Dropdown
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/dropdown
	/// </summary>
	public class DropDown : UIActionComponent
	{
		/// <summary>
		/// Надпись над полем выбора
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Признак обязательности выбора какого-то значения
		/// </summary>
		public bool? Required { get; set; }

		/// <summary>
		/// Признак блокировки выбора.
		/// </summary>
		public bool? Disabled { get; set; }

		/// <summary>
		/// Текст, который выводится в свернутом виде вместо наименования выбранного варианта, если вариант не выбран.
		/// </summary>
		public string Placeholder { get; set; }

		/// <summary>
		/// Значение ключа выбранного индекса или null, если ничего не выбрано.
		/// </summary>
		public string SelectedKey { get; set; }

		/// <summary>
		/// Текст всплывающей подсказки
		/// </summary>
		public string Tooltip { get; set; }

		/// <summary>
		/// Список вариантов
		/// </summary>
		public IEnumerable<DropdownOption> Options { get; set; }

		/// <summary>
		/// Ошибки формата значения
		/// </summary>
		public ValidationErrors Errors { get; set; }

		/// <summary>
		/// Сообщение об ошибке, выводимое над полем ввода
		/// </summary>
		public string ErrorMessage { get; set; }
	}

	/// <summary>
	/// Вариант выбора в списке
	/// </summary>
	public class DropdownOption
	{
		/// <summary>
		/// Ключ варианта
		/// </summary>
		[Required]
		public string Key { get; set; }

		/// <summary>
		/// Выведенный текст варианта
		/// </summary>
		[Required]
		public string Text { get; set; }

		/// <summary>
		/// Флаг нажатости варианта
		/// </summary>
		public bool? Selected { get; set; }
		
		/// <summary>
		/// Значение варианта
		/// </summary>
		[Required]
		public object Value { get; set; }
	}
}
