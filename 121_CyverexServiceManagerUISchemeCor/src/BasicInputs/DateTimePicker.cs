using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Дата-пикер и/или выбор времени
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/datepicker
	/// </summary>
	public class DateTimePicker : UIComponent
	{
		/// <summary>
		/// Label над полем ввода.
		/// </summary>
		public string Label { get; set; }

		/// <summary>
		/// Признак того, что выводить выбор даты.
		/// </summary>
		public bool? ShowDate { get; set; }

		/// <summary>
		/// Признак того, что нужно выводить выбор времени.
		/// </summary>
		public bool? ShowTime { get; set; }

		/// <summary>
		/// Признак блокировки контрола.
		/// </summary>
		public bool? Disabled { get; set; }

		/// <summary>
		/// Признак обязательности поля
		/// </summary>
		public bool? Required { get; set; }

		/// <summary>
		/// Значение
		/// </summary>
		public DateTime? Value { get; set; }

		/// <summary>
		/// Информация о валидации даты
		/// </summary>
		public Validation DateValidation { get; set; }

		/// <summary>
		/// Информация о валидации времени
		/// </summary>
		public Validation TimeValidation { get; set; }
	}

	/// <summary>
	/// Компонент - Информация о валидации
	/// </summary>
	public class Validation
	{
		/// <summary>
		/// Ошибки формата
		/// </summary>
		public ValidationErrors Errors { get; set; }

		/// <summary>
		/// Сообщение об ошибке, выводимое над полем ввода
		/// </summary>
		public string ErrorMessage { get; set; }
	}
}
