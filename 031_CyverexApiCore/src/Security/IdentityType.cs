 /*
  * Identity kinds and shared claim-type strings: the enum is what AuthenticationInfo stores,
  * IdentityTypes holds values of the OAuth identityType claim, and the nested SecurityConstants
  * classes name claim types used elsewhere.
  */
 namespace Cyverex.Api.Core.Security {

  public enum IdentityType {
   /// <summary>
   /// None is the default for an unset AuthType, and AuthenticationInfoIdentity.Create throws for
   /// it.
   /// </summary>
   None = 0,
   Windows,
   O365
  }

  public static class IdentityTypes {
   /// <summary>
   /// ClaimsPrincipalExtensions compares the claim only against O365, so Windows is chosen whether
   /// or not this value is present.
   /// </summary>
   public const string Win = "win";

   public const string O365 = "o365";
  }

  public static class SecurityConstants {

   public static class ClaimTypes {
    public const string String = "http://www.w3.org/2001/XMLSchema#string";
   }

   public static class WellKnownClaims {
    public const string Issuer = "Microsoft";

    public const string NameIdentifier = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

    public const string Name = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";

    public const string MsRole = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";
   }

   public static class O365Claims {
    public const string Issuer = "Microsoft";

    /// <summary>
    /// The other O365Claims types append a suffix to this prefix, so Id is
    /// "urn:microsoftaccount:id".
    /// </summary>
    public const string Prefix = "urn:microsoftaccount";

    public const string AccessToken = Prefix + ":access_token";

    public const string RefreshToken = Prefix + ":refresh_token";

    public const string MemberOf = Prefix + ":memberOf";

    public const string Id = Prefix + ":id";

    public const string UserPrincipalName = Prefix + ":userPrincipalName";

    public const string DisplayName = Prefix + ":displayName";
   }

   public static class OAuthClaims {
    public const string Issuer = "Daltator";

    public const string Prefix = "urn:claimType-cyverex-com:PolicyManager:api:oauth";

    public const string IdentityType = Prefix + ":identityType";

    public const string Scope = Prefix + ":scope";

    public const string Client = Prefix + ":client";
   }
  }
 }
