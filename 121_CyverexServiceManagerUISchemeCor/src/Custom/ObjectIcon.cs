namespace Cyverex.ServiceManager.UIScheme.Core.Custom
{
	/// <summary>
	/// Отображение иконки класса/инстанса в карточке
	/// </summary>
	public class ObjectIcon : UIComponent { }
}
