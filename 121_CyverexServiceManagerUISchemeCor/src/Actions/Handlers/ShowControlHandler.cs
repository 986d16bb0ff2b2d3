namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

/// <summary>
/// Обработчик отображения контрола(или формочки) по управляемой команде.
/// </summary>
/// <typeparam name="T">тип параметра контрола</typeparam>
public class ShowControlHandler<T> : Handler
{
	/// <summary>
	/// Идентификатор контрола (формы, галереи и т. п.)
	/// </summary>
	public string ControlId { get; set; }

	/// <summary>
	/// Папка, в которой расположена схема контрола
	/// </summary>
	public string Folder { get; set; }

	/// <summary>
	/// Параметр контрола (формы, галереи и т. п.)
	/// Например, для галереи выбора списка значений - 
	/// { "multiselect":true, "listName":"Collection_Author_Authors" }
	/// </summary>
	public T Parameters { get; set; }

	/// <summary>
	/// Признак необходимости перезагрузки содержимого основной формы после
	/// закрытия при успешно выполненном действии 
	/// </summary>
	public bool? RefreshAfterClose { get; set; }

	/// <summary>
	/// Признак перезагрузки содержимого родительского контрола после того как контрол
	/// закрыт при успешно выполненном действии схемного "Post" с признаком
	/// RefreshAfterClose
	/// </summary>
	public bool? ReloadAfterClose { get; set; }

	/// <summary>
	/// Идентификатор контекста в котором расположены компоненты, которые
	/// ссылаются на контрол, который будет отображен
	/// </summary>
	public string CallContextId { get; set; }
}

/// <inheritdoc />
public class ShowControlHandler : ShowControlHandler<object>
{

}
