 /*
  * Reads O365 account details from the wrapped claims: object id, user principal name, display
  * name and group ids. Each property is recomputed from the claims on every read, and all are
  * marked JsonIgnore.
  */
 using Cyverex.Graph.Common;
 using Newtonsoft.Json;
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Security.Principal;
 
 namespace Cyverex.Api.Core.Security {

  public sealed class O365Identity : AuthenticationInfoIdentity {
   internal O365Identity(AuthenticationInfo authenticationInfo) :
    base(authenticationInfo) {
   }

   [JsonIgnore]
   public override IdentityType IdentityType {
    get { return IdentityType.O365; }
   }

   [JsonIgnore]
   public Guid ObjectId {
    get { return GetGuidClaim(SecurityConstants.O365Claims.Id); }
   }

   [JsonIgnore]
   public string UserPrincipalName {
    get {
     return GetClaims(SecurityConstants.O365Claims.UserPrincipalName).FirstOrDefault();
    }
   }

   [JsonIgnore]
   public string DisplayName {
    get {
     return GetClaims(SecurityConstants.O365Claims.DisplayName).FirstOrDefault();
    }
   }

   [JsonIgnore]
   public List<Guid> MemberOfGroups {
    // Each memberOf value must be a GUID, because one malformed value makes Guid.Parse throw and
    // no list is returned; every read builds a fresh list.
    get {
     List<Guid> groups = new List<Guid>();
     foreach(string value in GetClaims(SecurityConstants.O365Claims.MemberOf)) {
      groups.Add(Guid.Parse(value));
     }
     return groups;
    }
   }
  }
 }
