namespace Cyverex.ServiceManager.UIScheme.Core.Containers
{
	/// <summary>
	/// Окантовка с заголовком для группировки компонентов в форме
	/// </summary>
	public class GroupBox : UIContainer
	{
		/// <summary>
		/// Заголовок группы
		/// </summary>
		public string Title { get; set; }
	}
}
