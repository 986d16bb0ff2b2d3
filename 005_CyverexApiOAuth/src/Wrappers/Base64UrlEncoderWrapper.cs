using System.Reflection;

namespace Cyverex.Api.OAuth.Wrappers
{
    /// <summary>
    /// The token library's Base64UrlEncoder, loaded at runtime.
    /// </summary>
    public sealed class Base64UrlEncoderWrapper
    {
        private readonly MethodInfo encodeMethodInfo;

        public Base64UrlEncoderWrapper(Assembly assembly)
        {
            encodeMethodInfo = WrapperTypes.Find(assembly, "Base64UrlEncoder").GetMethod("Encode", new[] { typeof(byte[]) });
        }

        public string Encode(byte[] data)
        {
            return (string)encodeMethodInfo.Invoke(null, new object[] { data });
        }
    }
}
