namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A clickable button that will submit the form on click (type="submit").
/// </summary>
public class SubmitButton : Button
{
}
