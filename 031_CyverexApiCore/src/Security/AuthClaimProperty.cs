 /*
  * One name/value pair from a claim's property bag, serialized as attribute n and element V.
  */
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security {

  public sealed class AuthClaimProperty {
   [XmlAttribute("n")]
   public string Name {
    get;
    set;
   }

   [XmlElement("V")]
   public string Value {
    get;
    set;
   }
  }
 }
