 /*
  * Serializable name and authentication type of a principal's identity, stored as attributes n and
  * t.
  */
 using System;
 using System.Security.Claims;
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security.Xml {

  public sealed class XmlIdentity {
   [XmlAttribute("n")]
   public string Name {
    get;
    set;
   }

   [XmlAttribute("t")]
   public string Type {
    get;
    set;
   }
  }
 }
