 /*
  * XML-serializable form of one claim, mapped to short names: i, oi, t and vt as attributes, V and
  * P as elements; Properties stays null unless it is assigned.
  */
 using System;
 using System.Collections.Generic;
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security {
  public sealed class AuthClaim {
   [XmlAttribute("i")]
   public string Issuer {
    get;
    set;
   }

   [XmlAttribute("oi")]
   public string OriginalIssuer {
    get;
    set;
   }

   [XmlElement("P")]
   public List<AuthClaimProperty> Properties {
    get;
    set;
   }

   [XmlAttribute("t")]
   public string Type {
    get;
    set;
   }

   [XmlElement("V")]
   public string Value {
    get;
    set;
   }

   [XmlAttribute("vt")]
   public string ValueType {
    get;
    set;
   }
  }
 }
