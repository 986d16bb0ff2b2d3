namespace Cyverex.ServiceManager.UIScheme.Core.Containers
{
	/// <summary>
	/// Отображает UiScheme из Web-App/schemes/{folder}/{control_id}
	/// или из Web-App/js/compiledSchemes/{folder}/{control_id}
	/// c передачей Parameters
	/// </summary>
	public class PageContent : UIContainer
	{
		/// <summary>
		/// Параметры, передаваемые вложенной схеме
		/// </summary>
		public object Parameters { get; set; }

		/// <summary>
		/// Путь схемы вида r/relative_path_component_id, не может быть указан 
		/// вместе с ControlId и None component properties 
		/// </summary>
		public string SchemePathRegex { get; set; }

		/// <summary>
		/// Присутствует, когда инстанс был создан через операцию схемы NewOperation
		/// в компоненте, расположенного внутри формы
		/// </summary>
		public string ParentComponentId { get; set; }

		/// <summary>
		/// Идентификатор компонента, содержащего вложенный объект
		/// </summary>
		public string ComplexComponentId { get; set; }

		/// <summary>
		/// Имя свойства, в котором расположен вложенный объект форме по ComplexComponentId
		/// </summary>
		public string ComplexPropertyName { get; set; }
	}
}
