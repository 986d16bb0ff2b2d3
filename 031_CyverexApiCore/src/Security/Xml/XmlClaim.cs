 /*
  * Two-way bridge between a System.Security.Claims.Claim and a compact XML-serializable shape;
  * ToClaim and FromClaim copy the type, value, value type, issuer, original issuer and property
  * bag.
  */
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using System.Security.Claims;
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security.Xml {

  public sealed class XmlClaim {
   public Claim ToClaim() {
    Claim result = new Claim(Type, Value, ValueType, Issuer, OriginalIssuer);
    // A null Properties list leaves the new claim's property bag empty, and a duplicate Name makes
    // the dictionary Add throw.
    if(Properties != null) {
     foreach(XmlClaimProperty pair in Properties) {
      result.Properties.Add(pair.Name, pair.Value);
     }
    }
    return result;
   }

   public static XmlClaim FromClaim(Claim claim) {
    XmlClaim result = new XmlClaim() {
     Issuer = claim.Issuer,
     OriginalIssuer = claim.OriginalIssuer,
     Type = claim.Type,
     Value = claim.Value,
     ValueType = claim.ValueType,
    };
    if(claim.Properties != null) {
     // An empty property bag still produces an empty list here, whereas ClaimsPrincipalExtensions
     // leaves Properties null in that case.
     result.Properties = claim.Properties.Select(z => new XmlClaimProperty() { Name = z.Key, Value = z.Value }).ToList();
    }
    return result;
   }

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

   [XmlElement("P")]
   public List<XmlClaimProperty> Properties {
    get;
    set;
   }
  }
 }
