using System.Reflection;
using System.Threading;

namespace Cyverex.Api.OAuth.Wrappers
{
    /// <summary>
    /// The library's OpenIdConnectConfigurationRetriever, loaded at runtime: reads a discovery document.
    /// </summary>
    public sealed class OpenIdConnectConfigurationRetrieverWrapper
    {
        private readonly MethodInfo getAsyncMethodInfo;

        public OpenIdConnectConfigurationRetrieverWrapper(Assembly assembly)
        {
            getAsyncMethodInfo = WrapperTypes.Find(assembly, "OpenIdConnectConfigurationRetriever")
                .GetMethod("GetAsync", new[] { typeof(string), typeof(CancellationToken) });
        }

        /// <summary>
        /// Waits for the document; a failure to fetch or read it is thrown.
        /// </summary>
        public OpenIdConnectConfigurationWrapper Get(string address, CancellationToken cancellationToken)
        {
            var task = getAsyncMethodInfo.Invoke(null, new object[] { address, cancellationToken });
            var configuration = task.GetType().GetProperty("Result").GetValue(task);
            return WrapperHelpers.CreateOpenIdConnectConfiguration(configuration);
        }
    }
}
