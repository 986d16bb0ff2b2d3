/*
 * Date range field. The range is either one of the named predefined ranges, chosen by string, or
 * an explicit nullable begin and end.
 */
using System;

namespace Cyverex.ServiceManager.UIScheme.Core.Forms;
public class DateTimeRangeAnnotation : FormFieldAnnotation
{
    public PredefinedRange[] PredefinedRanges { get; set; }
    public string PredefinedRange { get; set; }
    public DateTime? Begin { get; set; }
    public DateTime? End { get; set; }
}

public class PredefinedRange
{
    public string Name { get; set; }
    public string Value { get; set; }
}
