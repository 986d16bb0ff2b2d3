/*
 * Carries three text results: operations output, error text and full error text.
 */
namespace Cyverex.PolicyManager
{
    public class RunCustomPSResults
    {
        public string OperationsText { get; set; }
        public string ErrorText { get; set; }
        public string FullErrorText { get; set; }
    }
}
