using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.UIScheme.Core.Actions;

namespace Cyverex.ServiceManager.UIScheme.Core.Commands
{
	/// <summary>
	/// Ссылка на объект, задекларированная как свойство класса ссылающегося объекта.
	/// Вывод описания для объекта по ссылке производится отдельным запросом
	/// </summary>
	public class NavigationPropertyLink : UIComponent
	{
		/// <summary>
		/// Имя свойства связанного объекта
		/// </summary>
		[Required]
		public string Name { get; set; }

		/// <summary>
		/// Значение ссылки вия API.PATH.PREFIX/odata/$path/link
		/// </summary>
		[Required]
		public string Link { get; set; }

		/// <summary>
		/// Связанный объект(для инициализации компонента)
		/// </summary>
		public softLink Value { get; set; }

		/// <summary>
		/// Описание для ссылочного объекта при наведении
		/// </summary>
		public string Tooltip { get; set; }

		/// <summary>
		/// Action для обработка нажатия на ссылочный объект
		/// </summary>
		[Required]
		public UIAction Action { get; set; }

		/// <summary>
		/// Action для обработки нажатия на иконку редактирования
		/// </summary>
		public UIAction EditAction { get; set; }

		/// <summary>
		/// Action для обработки нажатия на иконку удаления
		/// </summary>
		public UIAction ClearAction { get; set; }
	}
}
