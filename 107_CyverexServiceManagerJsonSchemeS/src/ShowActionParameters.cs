/*
 * Holds a parameter name whose text matches the suffix that Actions.ShowClientComponent writes.
 */
namespace Cyverex.ServiceManager.JsonScheme.Strings
{
    public class ShowActionParameters
    {
        public const string ReloadAfterClose = "reloadAfterClose";
    }
}
