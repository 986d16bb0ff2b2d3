/*
 * Builds a principal for an Okta sign-in and enriches it through the backend resolver.
 * AuthOktaUser reads the subject from the access token JWT. It wraps the subject and the id token
 * in three string claims issued as "Okta" and forms an AdminPrincipal from that identity. That
 * principal is sent as secure JSON to the communication manager's ResolveIdentity. A non-blank
 * reply replaces it; otherwise the plain Okta principal is returned. ToUserInfo maps the identity
 * onto a UserInfo for an Okta sign-in.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using AAWebUI.Models;
using Cyverex.PolicyManager.Common.Security;

namespace AAWebUI.Extensions
{
  internal static class OktaAuthExtensions
  {
    internal static AdminPrincipal AuthOktaUser(this System.Web.HttpResponseBase response, string accessToken, string idToken)
    {
      var oktaSubject = GetOktaSubject(accessToken);
      // create the okta identity based on claims
      var claims = new List<Claim>
      {
            CreateOktaStringClaim("urn:okta:sub", oktaSubject),
            CreateOktaStringClaim("urn:okta:id", oktaSubject),
            CreateOktaStringClaim("urn:okta:idTkn", idToken)
      };
      var oktaIdentity = new OktaIdentity(claims);
      // but on okta.com we dont have a windows identity claims; we need to get if from the policymanager api
      var oktaPrincipal = new AdminPrincipal(oktaIdentity.AuthenticationType, new[] { oktaIdentity });
      // The resolver runs on a thread-pool task and the caller blocks on Wait, so any exception
      // from it surfaces wrapped in an AggregateException.
      var task = Task.Run(async () => await GetHybridPrincipalAsync(oktaPrincipal).ConfigureAwait(false));
      task.Wait();
      return task.Result ?? oktaPrincipal;
    }

    internal static UserInfo ToUserInfo(this OktaIdentity oktaIdentity)
    {
      var webUserInfo = new UserInfo
      {
        // DisplayName is the UserName, in case of okta we have always a displayname
        UserName = oktaIdentity.DisplayName,
        Domain = null,
        Id = Guid.NewGuid().ToString().ToLower(),
        LoginId = oktaIdentity.Subject,
        DisplayName = oktaIdentity.DisplayName,
        AuthType = AuthenticationFlow.Okta
      };
      return webUserInfo;
    }

    private static string GetOktaSubject(string accessToken)
    {
      var handler = new JwtSecurityTokenHandler();
      var tok = handler.ReadToken(accessToken);
      var jwtTok = tok as JwtSecurityToken;
      return jwtTok.Subject;
    }

    private static Task<AdminPrincipal> GetHybridPrincipalAsync(AdminPrincipal oktaPrincipal)
    {
      if (oktaPrincipal == null)
      {
        // A null principal or a blank resolver reply both produce null, which AuthOktaUser turns
        // into a fallback to the unresolved Okta principal.
        return Task.FromResult<AdminPrincipal>(null);
      }
      var comms = CommunicationMgr.GetCommunicationManager(true);
      var resolvedIdentity = comms.ResolveIdentity(oktaPrincipal.ToSecureJson());
      if (string.IsNullOrWhiteSpace(resolvedIdentity))
      {
        return Task.FromResult<AdminPrincipal>(null);
      }
      return Task.FromResult(resolvedIdentity.ToAdminPrincipal());
    }

    private static Claim CreateOktaStringClaim(string name, string value)
    {
      return new Claim(name, value, ClaimValueTypes.String, "Okta");
    }
  }
}
