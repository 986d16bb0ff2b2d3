using System;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;

namespace Cyverex.Api.OAuth.Wrappers
{
    /// <summary>
    /// A JwtSecurityTokenHandler loaded at runtime, validating with the given parameters.
    /// </summary>
    public sealed class JwtSecurityTokenHandlerWrapper
    {
        private readonly object instance;
        private readonly Type tokenType;
        private readonly MethodInfo readTokenMethodInfo;
        private readonly MethodInfo validateTokenMethodInfo;
        private readonly TokenValidationParametersWrapper tokenValidationParameters;

        public JwtSecurityTokenHandlerWrapper(Assembly assembly, object instance, TokenValidationParametersWrapper tokenValidationParameters)
        {
            var type = WrapperTypes.Find(assembly, "JwtSecurityTokenHandler");
            tokenType = WrapperTypes.Find(assembly, "JwtSecurityToken");
            readTokenMethodInfo = type.GetMethod(nameof(ReadToken), new[] { typeof(string) });
            validateTokenMethodInfo = type.GetMethods().FirstOrDefault(m => m.Name == nameof(ValidateToken)
                && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(string) && m.GetParameters()[2].ParameterType.IsByRef);
            if (null == readTokenMethodInfo || null == validateTokenMethodInfo)
            {
                throw new TypeLoadException(type.FullName);
            }
            this.instance = instance ?? Activator.CreateInstance(type);
            this.tokenValidationParameters = tokenValidationParameters;
        }

        public object ReadToken(string token)
        {
            return readTokenMethodInfo.Invoke(instance, new object[] { token });
        }

        public bool IsInstanceOfJwtSecurityTokenType(object value)
        {
            return tokenType.IsInstanceOfType(value);
        }

        /// <summary>
        /// Microsoft Graph signs its access tokens over the SHA-256 hash of the header's nonce, not the nonce the
        /// header carries: the nonce is replaced by its hash (base64url) so that the signature can be checked.
        /// A token without a nonce comes back as it is.
        /// </summary>
        public string RehashAccessToken(string accessToken)
        {
            var token = WrapperHelpers.CreateJwtSecurityToken(ReadToken(accessToken));
            if (!token.Header.TryGetValue("nonce", out object nonce) || nonce == null)
            {
                return accessToken;
            }
            using (var sha256 = SHA256.Create())
            {
                token.Header["nonce"] = WrapperHelpers.CreateBase64UrlEncoder().Encode(sha256.ComputeHash(Encoding.UTF8.GetBytes(nonce.ToString())));
            }
            return token.EncodeHeader() + "." + token.RawPayload + "." + token.RawSignature;
        }

        public ClaimsPrincipal ValidateToken(string token)
        {
            var args = new object[] { token, tokenValidationParameters.GetInstance(), null };
            return (ClaimsPrincipal)validateTokenMethodInfo.Invoke(instance, args);
        }
    }
}
