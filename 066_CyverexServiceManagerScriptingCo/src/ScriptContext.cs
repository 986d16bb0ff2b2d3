namespace Cyverex.ServiceManager.Scripting.Contracts
{
    /// <summary>
    /// Represents a context for exchanging data between individual scripts within the same session.
    /// </summary>
    public class ScriptContext : Dictionary<string, object>
    {
    }
}
