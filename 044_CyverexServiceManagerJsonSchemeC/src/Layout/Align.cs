/*
 * Lists layout alignment choices; EnumMember attributes give four members hyphenated serialized
 * names.
 */
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Layout;

/// <summary>
/// Align Directions
/// </summary>
public enum Align
{ 
	/// <summary>
	/// Without EnumMember, these serialize under the serializer's default naming.
	/// </summary>
	Start,
	Center,

	[EnumMember(Value = "space-between")]
	SpaceBetween,

	[EnumMember(Value = "space-around")] 
	SpaceAround,

	[EnumMember(Value = "space-evenly")] 
	SpaceEvently,

	[EnumMember(Value = "flex-end")] 
	FlexEnd 
}
