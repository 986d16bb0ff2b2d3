using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// Link property information
/// </summary>
public class LinkPropInfo
{
	/// <summary>
	/// Constructs a new instance
	/// </summary>
	public LinkPropInfo()
	{
	}

	/// <summary>
	/// Constructs a new instance
	/// </summary>
	/// <param name="source"></param>
	public LinkPropInfo(LinkPropInfo source)
	{
		// Copies the link settings field by field; LinkedTypes shares the same array with the
		// source rather than copying it.
		IsBackLink = source.IsBackLink;
		// ReversedCompound, ElementType and HasDerivedElementTypes are not copied and keep their
		// defaults in the new instance.
		Contained = source.Contained;
		Property = source.Property;
		ReversedProperty = source.ReversedProperty;
		MultiValued = source.MultiValued;
		ReversedMultiValued = source.ReversedMultiValued;
		SearchExpandable = source.SearchExpandable;
		DeltaExpandable = source.DeltaExpandable;
		LinkedTypes = source.LinkedTypes;
		DeclaringType = source.DeclaringType;
	}


	/// <summary>
	/// True if this is a backlink
	/// </summary>
	public bool IsBackLink { get; set; }


	/// <summary>
	/// True if this is a containment
	/// </summary>
	public bool Contained { get; set; }


	/// <summary>
	/// The name of the property
	/// </summary>
	public string Property { get; set; }


	/// <summary>
	/// The name of the reversed property
	/// </summary>
	public string ReversedProperty { get; set; }


	/// <summary>
	/// True if this is a multi-valued link
	/// </summary>
	public bool MultiValued { get; set; }


	/// <summary>
	/// True if the reversed is a multi-valued link
	/// </summary>
	public bool ReversedMultiValued { get; set; }

	/// <summary>
	/// True if the reversed is a compound object
	/// </summary>
	public bool ReversedCompound { get; set; }

	/// <summary>
	/// Convenience get returning true if the forward is multi-valued
	/// </summary>
	public bool ForwardMultiValued => IsBackLink ? ReversedMultiValued : MultiValued;


	/// <summary>
	/// Indicates whether this property can be expanded in a search operation
	/// </summary>
	public bool SearchExpandable { get; set; }


	/// <summary>
	/// Indicates whether this property can be expanded in a delta query 
	/// </summary>
	public bool DeltaExpandable { get; set; }


	/// <summary>
	/// The hard-linked object types
	/// </summary>
	public string[] LinkedTypes { get; set; }

	/// <summary>
	/// Gets or sets the name of the original object type from which this property descends
	/// </summary>
	public string DeclaringType { get; set; }

	/// <summary>
	/// Gets or sets the return element type
	/// </summary>
	public IEdmEntityType ElementType { get; set; }

	/// <summary>
	/// Indicates whether the element type has derived types
	/// </summary>
	public bool HasDerivedElementTypes { get; set; }
}
