/*
 * Outcome of one action: succeeded, failed, or Skiped, meaning not performed.
 */
namespace Cyverex.SuspendTool.Extension.Core
{
    public enum ActionResult
    {
        Success,
        Failed,
        Skiped,
    }
}
