/*
 * CSS flex-wrap values, each mapped by EnumMember to its hyphenated CSS keyword.
 */
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Styles;

public enum FlexWrap
{
    [EnumMember(Value = "nowrap")]
    NoWrap,

    [EnumMember(Value = "wrap")]
    Wrap,

    [EnumMember(Value = "wrap-reverse")]
    WrapReverse
}
