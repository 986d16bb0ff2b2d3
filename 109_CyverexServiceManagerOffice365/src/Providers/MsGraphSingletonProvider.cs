/*
 * Supplies the base singleton provider with the name "msGraph" and a root entity built by a static
 * factory when the provider is constructed.
 */
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Office365;

namespace Cyverex.ServiceManager.Office365.Providers
{
    internal sealed class MsGraphSingletonProvider : BaseSingletonProvider
    {
        public MsGraphSingletonProvider() : base("msGraph", CreateInstance())
        {
        }

        internal static singletonEntity CreateInstance()
        {
            // The object name matches the provider name passed to the base constructor, and the id
            // is the string form of WellKnownId.MsGraphRoot.
            var result = new msGraphRoot
            {
                id = WellKnownId.MsGraphRoot.ToString(),
                builtIn = true,
                objectName = "msGraph"
            };

            return result;
        }
    }
}
