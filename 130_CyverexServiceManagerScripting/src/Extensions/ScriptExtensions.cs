/*
 * Builds per-script names from the script id. For example, id 42 gives the wrapper name Script42
 * and the tracking variable Script42_LastUpdateTime.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Scripting;

namespace Cyverex.ServiceManager.Scripting.Extensions;

internal static class ScriptExtensions
{
    public static string GetWrapperScriptName(this script script)
    {
        return $"Script{script.id}";
    }

    public static string GetLastUpdatedVarName(this script script)
    {
        return $"Script{script.id}_LastUpdateTime";
    }
}
