 /*
  * Reads Windows account details from the wrapped claims: the name, the primary SID and the group
  * SIDs, converting SID strings to SecurityIdentifier on every read.
  */
 using Cyverex.Graph.Common;
 using Newtonsoft.Json;
 using System.Collections.Generic;
 using System.Linq;
 using System.Security.Principal;
 
 namespace Cyverex.Api.Core.Security {

  public sealed class WinIdentity : AuthenticationInfoIdentity {
   internal WinIdentity(AuthenticationInfo authenticationInfo) :
    base(authenticationInfo) {
   }

   [JsonIgnore]
   public override IdentityType IdentityType {
    get { return IdentityType.Windows; }
   }

   [JsonIgnore]
   public string Name {
    get {
     return GetClaims(SecurityConstants.WellKnownClaims.Name).FirstOrDefault();
    }
   }

   [JsonIgnore]
   public SecurityIdentifier Sid {
    // Returns null when no primarysid claim exists; a value that is not in SID string form makes
    // the SecurityIdentifier constructor throw.
    get { return GetSidClaim("http://schemas.microsoft.com/ws/2008/06/identity/claims/primarysid"); }
   }

   [JsonIgnore]
   public List<SecurityIdentifier> MemberOfGroups {
    get {
     // Each groupsid claim becomes one entry, in claim order, and an empty list means there were
     // no such claims.
     List<SecurityIdentifier> groups = new List<SecurityIdentifier>();
     foreach(string value in GetClaims("http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid")) {
      groups.Add(new SecurityIdentifier(value));
     }
     return groups;
    }
   }

   private SecurityIdentifier GetSidClaim(string name) {
    string value = GetClaims(name).FirstOrDefault();
    return (value != null) ? new SecurityIdentifier(value) : null;
   }
  }
 }
