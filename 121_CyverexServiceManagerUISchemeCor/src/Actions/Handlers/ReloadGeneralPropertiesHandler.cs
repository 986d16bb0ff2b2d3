namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик перезагрузки общих свйоств объекта содержимого(InstanceForm) 
	/// в Redux при обработке создания инстанса действием схемы NewOperation
	/// </summary>
	public class ReloadGeneralPropertiesHandler : Handler {}
}
