/*
 * Bundles the request query options and module information handed to a converter's graph-direction
 * conversion.
 */
using Cyverex.Api.Core.Contracts.Misc;

namespace Cyverex.Api.Core.Contracts.Converters
{
    public interface IConverterContext
    {
        IAdditionalRequestQueryOptions AdditionalRequestQueryOptions { get; set; }

        IModulesHelperInformation ModulesInformation { get; set; }
    }
}
