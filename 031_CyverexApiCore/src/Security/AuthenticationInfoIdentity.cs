 /*
  * Base for typed views over an AuthenticationInfo: Create picks WinIdentity or O365Identity by
  * AuthType, and subclasses read claim values by type through GetClaims and GetGuidClaim.
  */
 using Cyverex.Graph.Common;
 using Newtonsoft.Json;
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Security.Principal;
 
 namespace Cyverex.Api.Core.Security {

  public abstract class AuthenticationInfoIdentity {
   protected AuthenticationInfoIdentity(AuthenticationInfo authenticationInfo) {
    ExceptionHelper.CheckArgumentNotNull(authenticationInfo, "authenticationInfo");

    AuthenticationInfo = authenticationInfo;
   }

   public AuthenticationInfo AuthenticationInfo {
    get;
    set;
   }

   [JsonIgnore]
   public abstract IdentityType IdentityType {
    get;
   }

   protected IEnumerable<string> GetClaims(string name) {
    // Claim types match ignoring case. The query is deferred and runs when enumerated, and Claims
    // must then be non-null or enumeration throws.
    return from claim in AuthenticationInfo.Claims
     where String.Equals(claim.Type, name, StringComparison.OrdinalIgnoreCase)
     select claim.Value;
   }

   protected Guid GetGuidClaim(string name) {
    string value = GetClaims(name).FirstOrDefault();
    // A missing claim gives Guid.Empty; a value that is present but not a GUID makes Guid.Parse
    // throw FormatException.
    return value != null ? Guid.Parse(value) : Guid.Empty;
   }

   public static AuthenticationInfoIdentity Create(AuthenticationInfo authenticationInfo) {
    ExceptionHelper.CheckArgumentNotNull(authenticationInfo, "authenticationInfo");

    switch(authenticationInfo.AuthType) {
     case IdentityType.Windows:
      return new WinIdentity(authenticationInfo);

     case IdentityType.O365:
      return new O365Identity(authenticationInfo);
    }
    // None, or any other value, throws NotSupportedException naming that value.
    throw new NotSupportedException(authenticationInfo.AuthType.ToString());
   }

  }
 }
