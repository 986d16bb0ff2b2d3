/*
 * Each enum has a single member with value 0, so default(T) gives azureRM, outbound, stream or
 * informational.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    public enum counterTargetSystemType
    {
        azureRM = 0
    }

    public enum performanceCounterClassification
    {
        outbound = 0
    }

    public enum requestType
    {
        stream = 0
    }

    public enum severity
    {
        informational = 0
    }
}
