using System.Collections.Generic;
using System.Net.Http;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;
using Cyverex.ServiceManager.UIScheme.Core.Query;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions;

/// <summary>
/// Ajax-операция GET/POST с указанием содержимого
/// для odata запроса или тела operation.
/// </summary>
public class AjaxAction : UIAction
{
	/// <summary>
	/// URL.
	/// Здесь допустимы подстановки из Redux getState. Например
	/// "api/cmdb/instance/{{settingsProvider.DefaultOperationalCategory}}/{{metadataProvider.GetTypeById(Id).Name}}/{{Id}}"
	/// У вложенных форм не работает в плане getState - предсказать точный набор моделей на верхнем уровне нельзя -
	/// будет ошибка
	/// </summary>
	public string Url { get; set; }

	/// <summary>
	/// Метод HTTP.
	/// </summary>
	public HttpMethod Method { get; set; }

	/// <summary>
	/// Параметры запроса, если метод GET.
	/// </summary>
	public Query.Query Query { get; set; }

	/// <summary>
	/// Тело запроса, если метод POST или PATCH.
	/// </summary>
	public string Body { get; set; }

	/// <summary>
	/// Тип тела запроса, если метод POST или PATCH.
	/// </summary>
	public string BodyType { get; set; } = BodyTypes.Json;

	/// <summary>
	/// Параметры запроса, если тип header-а Content-Type: Application/Json
	/// Параметрами могут быть имена (в том числе вложенных, вроде comment.message, comment.viewContext) 
	/// свойств модели
	/// </summary>
	public string[] BodyParameters { get; set; }

	/// <summary>
	/// Обработчики ответов, ключ - HttpResponseCode а значение - обработчик. 
	/// </summary>
	public Dictionary<int, Handler> ResponseHandlers { get; set; }

	/// <summary>
	/// Сообщение подтверждения выполнения операции. Если оно задано, то пользователь увидит сообщение и 
	/// сможет выбрать - выполнить или не выполнить операцию, когда нажмет на кнопку.
	/// </summary>
	public string ConfirmationMessage { get; set; }

	/// <summary>
	/// Признак того, что результат загружается как поток - blob.
	/// </summary>
	public bool? IsStream { get; set; }
}
