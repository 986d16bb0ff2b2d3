/*
 * Holds the script variable name for the maximum record count.
 */
namespace Cyverex.ServiceManager.Alerting.Contracts
{
    public static class ScriptVariables
    {
        public const string MaxRecords = "maxRecords";
    }
}
