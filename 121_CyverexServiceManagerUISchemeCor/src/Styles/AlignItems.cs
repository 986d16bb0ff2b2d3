/*
 * CSS align-items values. EnumMember supplies the hyphenated names, while Baseline and Stretch
 * keep default serialization.
 */
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

public enum AlignItems
{
    [EnumMember(Value = "flex-start")]
    FlexStart,

    [EnumMember(Value = "flex-end")]
    FlexEnd,

    [EnumMember(Value = "center")]
    Center,

    Baseline,
    Stretch
}
