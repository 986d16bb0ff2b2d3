/*
 * Minimal workflow contract exposing only a string id.
 */
namespace Cyverex.ServiceManager.Jobs.Contracts
{
    public interface IJobWorkflow
    {
        string Id { get; }
    }
}
