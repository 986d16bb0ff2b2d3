namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик обновления связанного с компонентом Grid CommandBar
	/// </summary>
	public class UpdateCommandBarHandler : Handler
	{
		/// <summary>
		/// Идентификатор компонента Grid, CommandBar которого связан с обновляемым фильтром
		/// </summary>
		public string ComponentId { get; set; }
		
		/// <summary>
		/// Ключ обновляемого фильтра
		/// </summary>
		public string Key { get; set; }
		
		/// <summary>
		/// Свойство фильтра, которое будет обновлено
		/// </summary>
		public string Property { get; set; }
		
		/// <summary>
		/// Значение, которое будет установлено фильтру
		/// </summary>
		public object Value { get; set; }
	}
}
