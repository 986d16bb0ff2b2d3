using System.Collections.Generic;
using Cyverex.ServiceManager.UIScheme.Core.Actions;
using Cyverex.ServiceManager.UIScheme.Core.Forms;

namespace Cyverex.ServiceManager.UIScheme.Core.Commands
{
	/// <summary>
	/// Компонент Command Bar
	/// https://developer.microsoft.com/en-us/fluentui#/controls/web/commandbar
	/// </summary>
	public class CommandBar : UIComponent
	{
		/// <summary>
		/// Список кнопок, выстроенных линейно у левого края
		/// </summary>
		public IEnumerable<CommandBarItemProps> Items { get; set; }

		/// <summary>
		/// Список кнопок, выстроенных линейно у правого края
		/// </summary>
		public IEnumerable<CommandBarItemProps> FarItems { get; set; }

		/// <summary>
		/// Id компонента Grid, в который поступают изменения фильтра
		/// </summary>
		public string GridId { get; set; }

		/// <summary>
		/// Информация об объекте
		/// </summary>
		public ObjectInfo ObjectInfo { get; set; }

		/// <summary>
		/// Настройка меню фильтра
		/// </summary>
		public FilterMenu FilterMenu { get; set; }

		/// <summary>
		/// Признак отображения в панели кнопки "Сброс представления"
		/// </summary>
		public bool? AddResetViewButton { get; set; }

		/// <summary>
		/// Признак необходимости отображения основного набора команд правее дополнительного в 2 набора
		/// </summary>
		public bool? AlignPrimarySetToRight { get; set; }
	}

	/// <summary>
	/// Информация об объекте
	/// </summary>
	public class ObjectInfo
	{
		/// <summary>
		/// Id объекта на сервере
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Схемное имя класса
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// Локализованное имя
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Тип объекта
		/// </summary>
		public string ObjectType { get; set; }
	}

	/// <summary>
	/// Компонент - элемент массива Items или FarItems комронента CommandBar
	/// </summary>
	public class CommandBarItemProps
	{
		/// <summary>
		/// Код команды
		/// </summary>
		public string Key { get; set; }

		/// <summary>
		/// Признак отображения только иконки(без текста)
		/// </summary>
		public bool? IconOnly { get; set; }

		/// <summary>
		/// Признак нажатости копманды - используется для фильтров
		/// </summary>
		public bool? Checked { get; set; }

		/// <summary>
		/// Отображаемый текст команды
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Тип команды
		/// </summary>
		public ContextualMenuItemType ItemType { get; set; }

		/// <summary>
		/// Имя иконки из набора https://developer.microsoft.com/en-us/fluentui#/styles/web/icons 
		/// Например FabricIconsIFontSubset искать по Font Subset Name.
		/// Пример iconName: "ArrowHook", 
		/// Значок можно поискать на https://uifabricicons.azurewebsites.net/
		/// </summary>
		public string IconName { get; set; }

		/// <summary>
		/// Признак отключенности команды.
		/// Если true, то нажатие на команду не вызовет никаких действий, при наведении на команду мышью 
		/// отобразится всплывающая подсказка.
		/// </summary>
		public bool? Disabled { get; set; }

		/// <summary>
		/// Признак видимости элемента
		/// </summary>
		public bool? Visible { get; set; }

		/// <summary>
		/// Признак разделения большой кнопки и кнопки с доп меню
		/// </summary>
		public bool? Split { get; set; }

		/// <summary>
		/// Action, вызываемый при нажатии на команду
		/// </summary>
		public UIAction Action { get; set; }

		/// <summary>
		/// Набор команд для отображения в виде дополнительного выпадающего меню
		/// </summary>
		public IEnumerable<CommandBarItemProps> SubMenuProps { get; set; }

		/// <summary>
		/// Признак необходимости отображения пиктограммы бета-версии
		/// </summary>
		public bool? IsPreviewFeature { get; set; }

		/// <summary>
		/// Дополнительные данные, связанные с командой, например, сохраненный фильтр
		/// </summary>
		public object Data { get; set; }

		/// <summary>
		/// Отключить множественный выбор
		/// </summary>
		public bool? MultiselectionDisabled { get; set; }

		/// <summary>
		/// Признак отключенности элемента в зависимости от наличия выбранных строк в гриде.
		/// Если true - элемент будет отключен при отсутствии выбранных строк.
		/// </summary>
		public bool? DependsOnSelection { get; set; }

		/// <summary>
		/// Зависимость от категорий
		/// </summary>
		public string DependsOn { get; set; }

		/// <summary>
		/// Категории, при которых есть кнопка будет заблокирована
		/// </summary>
		public string[] DisabledCategories { get; set; }

		/// <summary>
		/// Имя группы переключателей - взаимоисключающих группировок команд
		/// </summary>
		public string GroupName { get; set; }

		/// <summary>
		/// Привязки команды к модели(для компонентов вроде дропдаунов с режимами выбора)
		/// </summary>
		public IEnumerable<Binding> Bindings { get; set; }
	}

	/// <summary>
	/// Привязка команды к компоненту модели
	/// </summary>
	public class Binding
	{
		/// <summary>
		/// Имя свойства привязанного компонента модели
		/// </summary>
		public string Property { get; set; }

		/// <summary>
		/// Значение, которое будет установлено выбранному значению компонента при нажатии на команду
		/// </summary>
		public object Value { get; set; }
	}
}
