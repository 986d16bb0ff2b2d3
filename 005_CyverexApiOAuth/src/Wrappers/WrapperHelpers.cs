/*
 * Loads three identity-model assemblies from a given directory and hands them to the wrapper
 * factories. Initialize must succeed before any Create method is called. Until then the assembly
 * fields are null, and CreateTokenValidationParameters, for example, throws ArgumentNullException.
 * The semaphore guards only the read of the initialized flag; the loads and the flag update run
 * after it is released.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Cyverex.Api.OAuth.Wrappers
{
    public static class WrapperHelpers
    {
        /// <summary>
        /// Single-slot semaphore, held only while the initialized flag is checked.
        /// </summary>
        private static readonly SemaphoreSlim locker = new SemaphoreSlim(1, 1);
        private static Assembly tokensAssembly;
        private static Assembly openIdAssembly;
        private static Assembly jwtAssembly;
        private static bool initialized = false;

        public static void Initialize(string baseDirectory)
        {
            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                // The string baseDirectory is passed as the exception's message, not as its
                // parameter name.
                throw new ArgumentException(nameof(baseDirectory));
            }
            try
            {
                locker.Wait();
                if (initialized)
                {
                    // Returning from inside the try still runs the finally, so the semaphore is
                    // released.
                    return;
                }
            }
            finally
            {
                locker.Release();
            }
            // Load all assets for support.
            tokensAssembly = Assembly.LoadFrom(Path.Combine(baseDirectory, "Microsoft.IdentityModel.Tokens.dll"));
            // If any LoadFrom throws, initialized stays false and a later call loads all three
            // again.
            jwtAssembly = Assembly.LoadFrom(Path.Combine(baseDirectory, "System.IdentityModel.Tokens.Jwt.dll"));
            openIdAssembly = Assembly.LoadFrom(Path.Combine(baseDirectory, "Microsoft.IdentityModel.Protocols.OpenIdConnect.dll"));
            // Set only after all three assemblies have loaded.
            initialized = true;
        }

        public static TokenValidationParametersWrapper CreateTokenValidationParameters()
        {
            // Passing null makes the wrapper create a fresh TokenValidationParameters instance.
            return new TokenValidationParametersWrapper(tokensAssembly, null);
        }

        /// <summary>
        /// Each factory passes the matching cached assembly, and the instance arguments let callers
        /// wrap an object they already hold.
        /// </summary>
        public static JwtSecurityTokenHandlerWrapper CreateJwtSecurityTokenHandler(TokenValidationParametersWrapper tokenValidationParameters)
        {
            return new JwtSecurityTokenHandlerWrapper(jwtAssembly, null, tokenValidationParameters);
        }

        public static OpenIdConnectConfigurationWrapper CreateOpenIdConnectConfiguration(object instance)
        {
            return new OpenIdConnectConfigurationWrapper(openIdAssembly, instance);
        }

        public static OpenIdConnectConfigurationRetrieverWrapper CreateOpenIdConnectConfigurationRetriever()
        {
            return new OpenIdConnectConfigurationRetrieverWrapper(openIdAssembly);
        }

        public static JwtSecurityTokenWrapper CreateJwtSecurityToken(object instance)
        {
            return new JwtSecurityTokenWrapper(jwtAssembly, instance);
        }

        public static Base64UrlEncoderWrapper CreateBase64UrlEncoder()
        {
            return new Base64UrlEncoderWrapper(tokensAssembly);
        }
    }
}
