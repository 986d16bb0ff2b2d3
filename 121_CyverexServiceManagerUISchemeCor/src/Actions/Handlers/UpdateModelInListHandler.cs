using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers
{
	/// <summary>
	/// Обработчик обновления модели компонента в модели компонента-массива(для PartlyEditableGrid)
	/// Используется для обновления ошибок форматов полей после повторной валидации на сервере
	/// </summary>
	public class UpdateModelInListHandler : Handler
	{
		/// <summary>
		/// Идентификатор компонента, который будет обновлен
		/// </summary>
		[Required]
		public string ComponentId { get; set; }

		/// <summary>
		/// Идентификатор контекста, список моделей из которого будет обновлен добавленным значением
		/// </summary>
		[Required]
		public string TargetContextId { get; set; }

		/// <summary>
		/// Идентификатор компонента(списка), который содержит массив значений для обновления
		/// </summary>
		[Required]
		public string TargetComponentId { get; set; }

		/// <summary>
		/// Имя свойства в модели компонента, которое будет обновлено
		/// </summary>
		[Required]
		public string TargetProperty { get; set; }

		/// <summary>
		/// Индекс обновляемой модели в массиве
		/// </summary>
		[Required]
		public int TargetItemIndex { get; set; }
	}
}
