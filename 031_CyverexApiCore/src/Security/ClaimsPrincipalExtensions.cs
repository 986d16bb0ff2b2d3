 /*
  * Copies every claim of a ClaimsPrincipal, across all its identities, into a new
  * AuthenticationInfo that ToXml can serialize, choosing the identity type from one OAuth claim.
  */
 using Cyverex.Graph.Common;
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Security.Claims;
 using System.Security.Principal;
 
 namespace Cyverex.Api.Core.Security {
  public static class ClaimsPrincipalExtensions {
   public static AuthenticationInfo ToAuthenticationInfo(this ClaimsPrincipal principal) {
    ExceptionHelper.CheckArgumentNotNull(principal, "principal");

    AuthenticationInfo info = new AuthenticationInfo();
    info.AuthType = GetAuthType(principal);
    List<AuthClaim> claims = new List<AuthClaim>();
    foreach(Claim claim in principal.Claims) {
     AuthClaim authClaim = new AuthClaim() {
      Issuer = claim.Issuer,
      OriginalIssuer = claim.OriginalIssuer,
      Type = claim.Type,
      Value = claim.Value,
      ValueType = claim.ValueType
     };
     // Properties is filled only for non-empty bags, so claims without properties serialize
     // without P elements.
     if(claim.Properties.Count > 0) {
      authClaim.Properties = claim.Properties.Select(z => new AuthClaimProperty() { Name = z.Key, Value = z.Value }).ToList();
     }
     claims.Add(authClaim);
    }
    // A principal with no claims leaves Claims null rather than an empty list.
    info.Claims = claims.Count > 0 ? claims : null;
    return info;
   }

   private static IdentityType GetAuthType(ClaimsPrincipal principal) {
    Claim identityTypeClaim = principal.FindFirst(SecurityConstants.OAuthClaims.IdentityType);
    // Only an exact, case-sensitive "o365" value maps to O365; a missing claim or any other value,
    // "win" included, falls back to Windows.
    return (identityTypeClaim?.Value == IdentityTypes.O365) ? IdentityType.O365 : IdentityType.Windows;
   }
  }
 }
