using System.Reflection;

namespace Cyverex.Api.OAuth.Wrappers
{
    /// <summary>
    /// An OpenIdConnectConfiguration loaded at runtime: the signing keys it publishes.
    /// </summary>
    public sealed class OpenIdConnectConfigurationWrapper
    {
        private readonly object instance;
        private readonly PropertyInfo signingKeysPropertyInfo;

        public OpenIdConnectConfigurationWrapper(Assembly assembly, object instance)
        {
            signingKeysPropertyInfo = WrapperTypes.Find(assembly, "OpenIdConnectConfiguration").GetProperty(nameof(SigningKeys));
            this.instance = instance;
        }

        public object SigningKeys => signingKeysPropertyInfo.GetValue(instance);
    }
}
