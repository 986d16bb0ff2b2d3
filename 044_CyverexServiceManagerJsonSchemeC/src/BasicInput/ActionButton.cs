namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

/// <summary>
/// A clickable button that behave as action only (type="button").
/// </summary>
public class ActionButton : Button
{
}
