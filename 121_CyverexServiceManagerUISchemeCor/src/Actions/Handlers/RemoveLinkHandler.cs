namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик удаления ссылки из списка для ContentLink, ContentLinkList, 
/// CommunityLinks, RelatedLinks, ChangeRelatedLinks, ReleaseRelatedLinks или
/// ссылок произвольного вида(контекста) в модели
/// </summary>
public class RemoveLinkHandler : Handler
{
	/// <summary>
	/// Путь для удаления ссылки
	/// </summary>
	public string SavePath { get; set; }

	/// <summary>
	/// Идентификатор контекста в котором расположен класс работы со ссылками
	/// </summary>
	public string CallContextId { get; set; }

	/// <summary>
	/// Сообщение для подтверждения удаления
	/// </summary>
	public string ConfirmMessage { get; set; }

	/// <summary>
	/// Будет удалена ссылка, в которой присутствует этот идентификатор
	/// </summary>
	public string RemovingObjectId { get; set; }
}
