/*
 * Requires implementers to expose two read-write string keys, suppressionKey and
 * suppressionResolvedKey.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
    /// <ignore/>
    public interface ISuppressionKeysContainer
    {
        string suppressionKey { get; set; }

        string suppressionResolvedKey { get; set; }
    }
}
