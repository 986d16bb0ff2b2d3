namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A possible state of a form field.
/// </summary>
/// <param name="Name">The display name of the possible value. Eg. "Enable dark mode".</param>
/// <param name="Value">The value of the possible value. Eg. "true".</param>
public record PossibleValue(string? Name, object? Value)
{
}
