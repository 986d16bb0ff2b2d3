/*
 * Date and time input field. It has flags to show either part, an optional value, and separate
 * validation for the date and the time.
 */
using System;
using Cyverex.ServiceManager.UIScheme.Core.BasicInputs;

namespace Cyverex.ServiceManager.UIScheme.Core.Forms;
public class DateTimeBoxAnnotation : FormFieldAnnotation
{
    public bool? ShowDate { get; set; }
    public bool? ShowTime { get; set; }
    public DateTime? Value { get; set; }

    public Validation DateValidation { get; set; }
    public Validation TimeValidation { get; set; }
}
