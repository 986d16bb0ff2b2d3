/*
 * Options for PowerShellScriptEngine shells: execution policy name and modules to import.
 */
namespace Cyverex.Agent.ForestRecovery.Common
{
    public class PSConfig
    {
        public string ExecutionPolicy { get; set; }
        public string[] Modules { get; set; }
    }
}
