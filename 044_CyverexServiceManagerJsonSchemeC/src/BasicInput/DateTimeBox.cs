using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A date time picker.
/// </summary>
public class DateTimeBox : FormField
{
	/// <summary>
	/// The flag for UI to show date part or not
	/// </summary>
	public bool? ShowDate { get; set; }

	/// <summary>
	/// The flag for UI to show time part or not
	/// </summary>
	public bool? ShowTime { get; set; }

	/// <summary>
	/// Current Datetime value
	/// </summary>
	public DateTime? Value { get; set; }

	/// <summary>
	/// Date picker validation
	/// </summary>
	public Validation? DateValidation { get; set; }

	/// <summary>
	/// Time picker validation
	/// </summary>
	public Validation? TimeValidation { get; set; }
}
