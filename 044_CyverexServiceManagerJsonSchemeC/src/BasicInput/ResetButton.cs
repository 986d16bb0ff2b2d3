namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A clickable button that will reset the form on click (type="reset").
/// </summary>
public class ResetButton : Button
{
}
