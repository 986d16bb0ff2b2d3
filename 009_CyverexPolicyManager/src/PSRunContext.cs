/*
 * Holds whether a run should exit and its exit code.
 */
namespace Cyverex.PolicyManager
{
    public class PSRunContext
    {
        public bool ShouldExit { get; set; }
        public int ExitCode { get; set; }
    }
}
