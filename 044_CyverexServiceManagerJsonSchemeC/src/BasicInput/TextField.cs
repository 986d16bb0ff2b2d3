using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A JsonScheme (JSON) form field rendered as a HTML `input` + `type="text"` element.
/// </summary>
public class TextField : FormattableFormField
{
	/// <summary>
	/// Current input value.
	/// </summary>
	public string? Value { get; set; }

	/// <summary>
	/// An optional field for pattern validation.
	/// </summary>
	/// <example>
	/// Website address: `^[a-z][a-z0-9+\-.]*:`.
	/// </example>
	public string? Pattern { get; set; }

	/// <summary>
	/// Makes the input field multiline.
	/// </summary>
	public bool? Multiline { get; set; }

	/// <summary>
	/// Used to make input field masked. eg. password
	/// </summary>
	public bool? Hidden { get; set; }

	/// <summary>
	/// Message shown when the value fails Pattern.
	/// </summary>
	public string? ErrorMessage { get; set; }


	/// <summary>
	/// Members with EnumMember serialize to the HTML autocomplete tokens; Off and On use the
	/// serializer's default naming.
	/// </summary>
	public Autocomplete? Autocomplete { get; set; }
}

/// <summary>
/// Mirrors HTML autocomplete tokens; the browser reads the serialized text.
/// </summary>
public enum Autocomplete
{
	/// <summary>
	/// The browser may not automatically complete the input.
	/// </summary>
	Off,

	/// <summary>
	/// The browser may automatically complete the input.
	/// </summary>
	On,

	/// <summary>
	/// The user may use the saved account's username.
	/// </summary>
	[EnumMember(Value = "username")]
	Username,

	/// <summary>
	/// The user may use the server-generated password.
	/// </summary>
	[EnumMember(Value = "new-password")]
	NewPassword,

	/// <summary>
	/// The user may use the saved account's password.
	/// </summary>
	[EnumMember(Value = "current-password")]
	CurrentPassword,
}
