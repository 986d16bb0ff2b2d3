using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;

namespace Cyverex.ServiceManager.Configuration.Models;

/// <summary>
/// The Service Manager Schema
/// </summary>
[DisableDeletion(Value = true)]
public class schemaRoot : singletonEntity
{
	/// <summary>
	/// The object types
	/// </summary>
	public structuredType[] types { get; set; }

	/// <summary>
	/// The enum object types
	/// </summary>
	public enumType[] enumTypes { get; set; }

	/// <summary>
	/// The exposed functions
	/// </summary>
	public schemaOperation[] operations { get; set; }

	/// <summary>
	/// The structural properties
	/// </summary>
	public structuralProperty[] structuralProperties { get; set; }

	/// <summary>
	/// The navigation properties
	/// </summary>
	public navigationProperty[] navigationProperties { get; set; }

	/// <summary>
	/// The terms
	/// </summary>
	public schemaTerm[] terms { get; set; }

	/// <summary>
	/// The term annotations
	/// </summary>
	public schemaAnnotation[] annotations { get; set; }
}
