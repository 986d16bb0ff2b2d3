/*
 * Holds optional query-string values that the scheme controllers copy into a UISchemeContext. Any
 * value left unset stays null.
 */
namespace Cyverex.ServiceManager.UIScheme.Api.Dto
{
	public class SchemeContextDto
	{
		public string ParentContextId { get; set; }
		public string ParentComponentId { get; set; }
		public string ComplexComponentId { get; set; }
		public string ComplexPropertyName { get; set; }
		public string ReturnParameters { get; set; }
	}
}
