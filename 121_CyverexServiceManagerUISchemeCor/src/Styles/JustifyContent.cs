/*
 * CSS justify-content values. EnumMember gives the hyphenated CSS names, while Center has none and
 * keeps the serializer's default name.
 */
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

public enum JustifyContent
{
    [EnumMember(Value = "flex-start")]
    FlexStart,

    [EnumMember(Value = "flex-end")]
    FlexEnd,

    [EnumMember(Value = "space-between")]
    SpaceBetween,

    [EnumMember(Value = "space-around")]
    SpaceAround,

    [EnumMember(Value = "space-evenly")]
    SpaceEvenly,

    Center
}
