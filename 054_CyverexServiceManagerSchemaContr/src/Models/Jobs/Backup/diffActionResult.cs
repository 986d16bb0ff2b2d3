/*
 * Result type for the difference action, whose constructor only sets objectType to a fixed string.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs.Backup
{
    public class diffActionResult : actionResult
    {
        public diffActionResult()
        {
            objectType = "cyverex.graph.diffActionResult";
        }
    }
}
