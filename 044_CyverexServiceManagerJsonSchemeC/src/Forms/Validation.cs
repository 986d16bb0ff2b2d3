namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

/// <summary>
/// This Class has two Fields first in Regular Expression Error and second for custom Error that we need.
/// </summary>
public class ValidationErrors
{
    /// <summary>
    /// Regular expression pattern for error.
    /// </summary>
    public string? Required { get; set; }
    /// <summary>
    /// For custom Error
    /// </summary>
    public string? Pattern { get; set; }
}

/// <summary>
/// This Class has Two Fields first for Validation of expression and second for message.
/// </summary>
public class Validation
{
    /// <summary>
    /// Regular expression pattern for validation.
    /// </summary>
    public ValidationErrors? Errors { get; set; }
    /// <summary>
    /// Error message.
    /// </summary>
    public string? ErrorMessage { get; set; }
}
