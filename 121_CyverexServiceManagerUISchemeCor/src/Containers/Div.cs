namespace Cyverex.ServiceManager.UIScheme.Core.Containers
{
	/// <summary>
	/// Прозрачный контейнер
	/// </summary>
	public class Div : UIContainer { }
}
