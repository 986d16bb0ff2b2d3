namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Conditions
{
	/// <summary>
	/// Условие проверки свойства компонента
	/// </summary>
	public class EqualCondition : Condition
	{
		/// <summary>
		/// Идентификатор проверяемого компонента в контексте - по умолчанию из WorkingContext
		/// </summary>
		public string ComponentId { get; set; }

		/// <summary>
		/// Проверяемое свойство компонента
		/// </summary>
		public string Property { get; set; }

		/// <summary>
		/// Указанное для проверки значение
		/// </summary>
		public object Value { get; set; }
	}
}
