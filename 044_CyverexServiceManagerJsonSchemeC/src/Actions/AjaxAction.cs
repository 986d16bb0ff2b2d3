using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Actions;

/// <summary>
/// An HTTP client action.
/// </summary>
public class AjaxAction
{
	/// <summary>
	/// URL where to send the action, supports templating.
	/// </summary>
	public string? Url { get; set; }

	/// <summary>
	/// The HTTP verb to be used.
	/// </summary>
	public HttpMethods Method { get; set; }

	/// <summary>
	/// The message body for HTTP methods that allow a body (POST, PUT).
	/// </summary>
	public string? Body { get; set; }

	/// <summary>
	/// The MIME type of the data sent in the body of the request.
	/// </summary>
	public string? BodyType { get; set; }

	/// <summary>
	/// When set to true, sends empty values (null) as empty string to the server.
	/// </summary>
	public bool? SendEmptyValues { get; init; }

	/// <summary>
	/// Makes the consumer read the response as a stream.
	/// </summary>
	public bool? IsStream { get; init; }

	/// <summary>
	/// Sends the form data as a batch of patch operations.
	/// Requires <see cref="P:Method"/> to be set to <see cref="HttpMethods.PATCH"/>.
	/// Supersedes <see cref="P:BodyType"/>.
	/// </summary>
	public bool? IsBatch { get; init; }

	/// <summary>
	/// Names the property holding the body; has no summary, so its exact use is left to the
	/// renderer.
	/// </summary>
	public string? BodyProperty { get; set; }

	/// <summary>
	/// Bindings to response body.
	/// </summary>
	public Dictionary<string, string>? Response { get; set; }

	/// <summary>
	/// Shows an confirmation dialog when set.
	/// </summary>
	public ConfirmationParameters? Confirmation { get; set; }
}

/// <summary>
/// MIME strings for AjaxAction.BodyType; IsBatch supersedes them.
/// </summary>
public sealed class BodyTypes
{
	public const string FormUrlencoded = "application/x-www-form-urlencoded";

	public const string Json = "application/json";
}

/// <summary>
/// Serialized as the upper-case strings in EnumMember; REDIRECT is a client-side navigation verb,
/// not an HTTP method.
/// </summary>
public enum HttpMethods
{
	[EnumMember(Value = "GET")]
	GET,

	[EnumMember(Value = "POST")]
	POST,

	[EnumMember(Value = "PATCH")]
	PATCH,

	[EnumMember(Value = "PUT")]
	PUT,

	[EnumMember(Value = "DELETE")]
	DELETE,

	[EnumMember(Value = "REDIRECT")]
	REDIRECT
}
