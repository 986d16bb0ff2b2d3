/*
 * Adds client_info to the token response only when validation succeeded and the raw token request
 * carried a client_info key in any letter case. The value is built as in the authorize response:
 * the subject's "sub" claim, or a random GUID, plus a fresh random utid.
 */
namespace Cyverex.ServiceManager.Authorization
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    using Cyverex.ServiceManager.Authorization.Model;

    using IdentityServer4.Validation;

    internal class TokenRequestValidator : ICustomTokenRequestValidator
    {
        public Task ValidateAsync(CustomTokenRequestValidationContext context)
        {
            if (context?.Result?.IsError == false && context.Result?.ValidatedRequest.Raw.AllKeys.Contains("client_info", StringComparer.OrdinalIgnoreCase) == true)
            {
                // Creates the custom response with a case-insensitive comparer if none exists.
                // Dictionary.Add then throws if a client_info key is already present.
                context.Result.CustomResponse ??= new(StringComparer.OrdinalIgnoreCase);
                context.Result.CustomResponse.Add("client_info", GetClientInfo(context.Result.ValidatedRequest));
            }

            return Task.CompletedTask;
        }

        private static string GetClientInfo(ValidatedTokenRequest request)
        {
            var principal = request?.Subject;
            if (principal != null)
            {
                var uid = principal.FindFirst("sub")?.Value ?? Guid.NewGuid().ToString("N");
                var utid = Guid.NewGuid().ToString("N");
                return ClientInfo.Build(uid, utid);
            }

            return null;
        }
    }
}
