using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// A value with it's term
/// </summary>
public class CollectedAnnotation
{
	/// <summary>
	/// The protocol path from which this annotation was collected
	/// </summary>
	public string Source { get; set; }

	/// <summary>
	/// The Service Manager's JSON schema annotation priority
	/// </summary>
	public int Priority { get; set; }

	/// <summary>
	/// The annotation qualifier
	/// </summary>
	public string Qualifier { get; set; }

	/// <summary>
	/// The name of annotation target
	/// </summary>
	public string Target { get; set; }

	/// <summary>
	/// The name of object type when entity type, property path when property, or native name
	/// </summary>
	public string TargetTypeName { get; set; }

	/// <summary>
	/// The object type namespace
	/// </summary>
	public string TargetNamespace { get; set; }

	/// <summary>
	/// The annotation target kind
	/// </summary>
	public AnnotationKind Kind { get; set; }

	/// <summary>
	/// The annotation group key
	/// </summary>
	public string GroupKey { get; set; }

	/// <summary>
	/// The annotation term
	/// </summary>
	public Term Term { get; set; }

	/// <summary>
	/// The annotation value
	/// </summary>
	public object Value { get; set; }

	/// <summary>
	/// Stringifies this
	/// </summary>
	/// <returns>A string</returns>
	public override string ToString()
		=> $"{Target} Term: {Term.FullName} Source: {Source} Priority: {Priority} Value: {Value}";
}
