 /*
  * Property-bag entry of an XmlClaim, with Name as attribute n and Value as lower-case element v.
  */
 using System.Security.Claims;
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security.Xml {
  public sealed class XmlClaimProperty {

   [XmlAttribute("n")]
   public string Name {
    get;
    set;
   }

   [XmlElement("v")]
   public string Value {
    get;
    set;
   }
  }
 }
