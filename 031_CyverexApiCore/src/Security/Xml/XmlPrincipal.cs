 /*
  * Converts a ClaimsPrincipal to and from an XML-serializable form with short element names.
  * FromPrincipal keeps the identity's name, authentication type and every claim, and ToPrincipal
  * rebuilds a principal from them.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Security.Claims;
 using System.Security.Principal;
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security.Xml {
  [XmlRoot("CP")]
  public sealed class XmlPrincipal {
   public static XmlPrincipal FromPrincipal(ClaimsPrincipal principal) {
    XmlPrincipal xmlPrincipal = new XmlPrincipal();

    // A principal without an identity is stored with a null Identity.
    xmlPrincipal.Identity = principal.Identity != null ? new XmlIdentity() { Name = principal.Identity.Name, Type = principal.Identity.AuthenticationType } : null;
    xmlPrincipal.Claims = new List<XmlClaim>(principal.Claims.Select(z => XmlClaim.FromClaim(z)));
    return xmlPrincipal;
   }

   public ClaimsPrincipal ToPrincipal() {
    // A null name or type becomes an empty string, because GenericIdentity rejects null arguments.
    GenericIdentity identity = (Identity == null) ? null : new GenericIdentity(Identity.Name ?? string.Empty, Identity.Type ?? string.Empty);
    // A missing Claims list, such as XML with no C elements, gives an empty claim list.
    List<Claim> claims = (Claims == null) ? new List<Claim>() : new List<Claim>(Claims.Select(z => z.ToClaim()));
    // With no stored Identity, the claims are kept on an unauthenticated identity.
    if (identity == null) {
     return new ClaimsPrincipal(new ClaimsIdentity(claims));
    }
    identity.AddClaims(claims);
    return new ClaimsPrincipal(identity);
   }

   [XmlElement("I")]
   public XmlIdentity Identity {
    get;
    set;
   }

   [XmlElement("C")]
   public List<XmlClaim> Claims {
    get;
    set;
   }
  }
 }
