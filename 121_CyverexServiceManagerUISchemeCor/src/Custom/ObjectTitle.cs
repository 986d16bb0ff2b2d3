namespace Cyverex.ServiceManager.UIScheme.Core.Custom
{
	/// <summary>
	/// Блок с полями "титул" и "описание" в карточке
	/// </summary>
	public class ObjectTitle : UIComponent
	{
		/// <summary>
		/// Свойство объекта, содержимое которого будет использоваться как титул
		/// </summary>
		public string TitleProperty { get; set; }

		/// <summary>
		/// Свойство объекта, содержимое которого будет использоваться как описание
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Признак доступности поля титула на запись
		/// </summary>
		public bool? IsTitleReadonly { get; set; }

		/// <summary>
		/// Признак доступности поля описания на запись
		/// </summary>
		public bool? IsDescriptionReadonly { get; set; }

		/// <summary>
		/// Свойства объекта, которые должны быть выведены 
		/// под полем титула как строки ключ-значение
		/// </summary>
		public string[] ObjectFacts { get; set; }
	}
}
