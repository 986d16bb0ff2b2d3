using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.BasicInputs
{
	/// <summary>
	/// Абстрактный класс кнопки
	/// </summary>
	[KnownType(typeof(PrimaryButton))]
	[KnownType(typeof(DefaultButton))]
	[KnownType(typeof(ActionButton))]
	[KnownType(typeof(IconButton))]
	[KnownType(typeof(CommandBarButton))]
	[KnownType(typeof(CompoundButton))]
	[KnownType(typeof(CommandButton))]
	[KnownType(typeof(ToggleNavCollapseButton))]
	public abstract class Button : UIActionComponent
	{
		/// <summary>
		/// Текст на кнопке
		/// </summary>
		[Required]
		public string Text { get; set; }

		/// <summary>
		/// Заголовок всплывающей подсказки об онбординге
		/// </summary>
		public string TeachingBubbleTitle { get; set; }

		/// <summary>
		/// Текст подсказки об онбординге
		/// </summary>
		public string TeachingBubbleText { get; set; }

		/// <summary>
		/// Признак блокировки при нажатии
		/// </summary>
		public bool? Disabled { get; set; }

		/// <summary>
		/// Признак установки фокуса на кнопку
		/// </summary>
		public bool? AutoFocus { get; set; }

		/// <summary>
		/// Тип кнопки
		/// </summary>
		public ButtonType Type { get; set; }

		/// <summary>
		/// Иконка
		/// </summary>
		public string Icon { get; set; }

		/// <summary>
		/// Изображения для кнопки
		/// </summary>
		public string Image { get; set; }

		/// <summary>
		/// Признак необходимости выводить иконку справа от текста
		/// false - слева; null и true - справа.
		/// </summary>
		public bool? AlignIconRight { get; set; }

		/// <summary>
		/// Шаг онбординга
		/// </summary>
		public int? TeachingStep { get; set; }
	}

	/// <summary>
	/// Кнопка с основным действием на странице
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/button#PrimaryButton
	/// </summary>
	public class PrimaryButton : Button
	{
		/// <summary>
		/// Признак кнопки сохранения - при нажатии на неё не будет запроса из cancel prompt, если он включен
		/// </summary>
		public bool IsSaveButton { get; set; }
	}

	/// <summary>
	/// Стандартная кнопка
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/button#DefaultButton
	/// </summary>
	public class DefaultButton : Button {}

	/// <summary>
	/// Кнопка без фона
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/button#Action-Button
	/// </summary>
	public class ActionButton : Button { }

	/// <summary>
	/// Кнопка без фона и без текста
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/button#IconButton
	/// </summary>
	public class IconButton : Button
	{ 
		/// <summary>
		/// Строка id для тем для styled components
		/// </summary>
		public string ThemeId { get; set; }
	}

	/// <summary>
	/// Кнопка панели команд
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/button#CommandBarButton
	/// </summary>
	public class CommandBarButton : Button
	{
		/// <summary>
		/// Props кнопки дополнительного меню(вместе с ней будет создан SplitButton). 
		/// Сохранен для обратной совместимости - в CommandBar первым пунктом можно создать такую кнопку
		/// при помощи ItemType=ContextualMenuButton
		/// </summary>
		public ContextualMenuProps[] MenuProps { get; set; }
	}

	/// <summary>
	/// Кнопка с заголовком и описанием в карточке
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/button#CompoundButton
	/// </summary>
	public class CompoundButton : Button { }

	/// <summary>
	/// Кнопка панели команд с возможностью указать дополнительное меню
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/button#CommandButton
	/// </summary>
	public class CommandButton : Button
	{
		/// <summary>
		/// Props кнопки дополнительного меню(вместе с ней будет создан SplitButton)
		/// </summary>
		public ContextualMenuProps[] MenuProps { get; set; }
	}

	/// <summary>
	/// Кнопка с иконкой справа от текста для показа HistoryAside
	/// </summary>
	public class ToggleNavCollapseButton : Button { }

}
