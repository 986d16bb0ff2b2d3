using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

/// <summary>
/// Поле ввода
/// https://developer.microsoft.com/en-us/fluentui#/controls/web/textfield
/// </summary>
public class TextField : UIComponent
{
	/// <summary>
	/// Label над полем ввода.
	/// </summary>
	public string Label { get; set; }

	/// <summary>
	/// Регулярное выражение, которому должен соответствовать введенный текст
	/// </summary>
	public string Pattern { get; set; }

	/// <summary>
	/// Тип данных - string, password, email, number, date, daterange
	/// </summary>
	[Required]
	public string Type { get; set; }

	/// <summary>
	/// Подсказка внутри поля ввода
	/// </summary>
	public string PlaceHolder { get; set; }

	/// <summary>
	/// Признак установки фокуса на поле при перекрытии экрана
	/// </summary>
	public bool? AutoFocus { get; set; }

	/// <summary>
	/// База данных браузера, в которой будет сохранено значение
	/// </summary>
	public string Autocomplete { get; set; }

	/// <summary>
	/// Признак блокировки ввода.
	/// </summary>
	public bool? Disabled { get; set; }

	/// <summary>
	/// Обязательность того, что поле имеет значение. При незаполнении поля при сохранении
	/// объекта будет выведена ошибка и сохранение не произойдёт.
	/// </summary>
	public bool? Required { get; set; }

	/// <summary>
	/// Значение
	/// </summary>
	public object Value { get; set; }

	/// <summary>
	/// Ошибки формата значения
	/// </summary>
	public ValidationErrors Errors { get; set; }

	/// <summary>
	/// Сообщение об ошибке, выводимое над полем ввода
	/// </summary>
	public string ErrorMessage { get; set; }

	/// <summary>
	/// Текст подсказки при наведении курсора на поле ввода
	/// </summary>
	public string Tooltip { get; set; }

	/// <summary>
	/// При обязательности поля - скрывает красный символ * возле label-а
	/// </summary>
	public bool? HideRequiredAsterisk { get; set; }

	/// <summary>
	/// Декоратор пустого значения, убирает отображение текста по умолчанию 'Не задано'
	/// </summary>
	public string NullValueDecorator { get; set; }

	/// <summary>
	/// Переход в текст многострочного поля ввода
	/// </summary>
	public bool? IsMultiline { get; set; }

	/// <summary>
	/// Заполнение всей ширины
	/// </summary>
	public bool? Stretch { get; set; }
}

/// <summary>
/// Регулярные выражения для числовых полей
/// </summary>
public sealed class TextFieldRegexes
{
	/// <summary>
	/// Фильтрует [0,2147483647]
	/// </summary>
	public const string PositiveInt32Regex = @"^([0-9]{1,9}|1[0-9]{9}|2(0[0-9]{8}|1([0-3][0-9]{7}|4([0-6][0-9]{6}|7([0-3][0-9]{5}|4([0-7][0-9]{4}|8([0-2][0-9]{3}|3([0-5][0-9]{2}|6([0-3][0-9]|4[0-7])))))))))$";
}
