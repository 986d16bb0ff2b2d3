using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик добавления ссылки в список для ContentLink, ContentLinkList, 
/// CommunityLinks, RelatedLinks, ChangeRelatedLinks, ReleaseRelatedLinks или
/// ссылок произвольного вида(ExcelFilePath, Image) после ответа от сервера с URL(PUT -> GET) 
/// или массивом URL(PUT -> GET, например, при перетаскивании группы файлов из Windows Explorer).
/// </summary>
public class AddLinkHandler : Handler
{
	/// <summary>
	/// Путь для добавления дополнительной ссылки
	/// </summary>
	public string SavePath { get; set; }

	/// <summary>
	/// Конфигурация пикера(вида формы) для выбора ссылочного объекта
	/// </summary>
	public QueryPickerAnnotation Picker { get; set; }

	/// <summary>
	/// Идентификатор контекста в котором расположен класс работы со ссылками
	/// содержит ключ "содержимое переданное вторым аргументом обработчику" + "Actions" в контекст
	/// </summary>
	public string CallContextId { get; set; }
}
