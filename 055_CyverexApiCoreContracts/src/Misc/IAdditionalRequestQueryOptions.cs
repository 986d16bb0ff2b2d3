/*
 * Per-request query options holding a single settable IsAnonymizeData flag.
 */
namespace Cyverex.Api.Core.Contracts.Misc
{
    public interface IAdditionalRequestQueryOptions
    {
        bool IsAnonymizeData { get; set; }
    }
}
