using System.Collections.Generic;
using System.Reflection;

namespace Cyverex.Api.OAuth.Wrappers
{
    /// <summary>
    /// A JwtSecurityToken loaded at runtime: its header (a dictionary the header's own encoder writes back) and the
    /// payload and signature as they came.
    /// </summary>
    public sealed class JwtSecurityTokenWrapper
    {
        private readonly object instance;
        private readonly PropertyInfo headerPropertyInfo;
        private readonly PropertyInfo rawPayloadPropertyInfo;
        private readonly PropertyInfo rawSignaturePropertyInfo;

        public JwtSecurityTokenWrapper(Assembly assembly, object instance)
        {
            var type = WrapperTypes.Find(assembly, "JwtSecurityToken");
            headerPropertyInfo = type.GetProperty(nameof(Header));
            rawPayloadPropertyInfo = type.GetProperty(nameof(RawPayload));
            rawSignaturePropertyInfo = type.GetProperty(nameof(RawSignature));
            this.instance = instance;
        }

        public IDictionary<string, object> Header => (IDictionary<string, object>)headerPropertyInfo.GetValue(instance);

        public string RawPayload => (string)rawPayloadPropertyInfo.GetValue(instance);

        public string RawSignature => (string)rawSignaturePropertyInfo.GetValue(instance);

        /// <summary>
        /// The header, with any change made to it, in its base64url form.
        /// </summary>
        public string EncodeHeader()
        {
            object header = headerPropertyInfo.GetValue(instance);
            return (string)header.GetType().GetMethod("Base64UrlEncode", new System.Type[0]).Invoke(header, null);
        }
    }
}
