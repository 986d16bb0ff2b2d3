 /*
  * Serializable record of a sign-in, holding the identity type, object id and claim list; FromXml
  * and ToXml convert it to and from XML text through one shared static XmlSerializer.
  */
 using System;
 using System.Collections.Generic;
 using System.Diagnostics.CodeAnalysis;
 using System.IO;
 using System.Text;
 using System.Xml;
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security {

  public sealed class AuthenticationInfo {
   public static AuthenticationInfo FromXml(string xml) {
    try {
     using(XmlTextReader reader = new XmlTextReader(new StringReader(xml))) {
      // DTDs are rejected and no resolver is set, so external entities are not fetched; any parse
      // or type error, a null string included, ends in the catch and returns null.
      reader.DtdProcessing = DtdProcessing.Prohibit;
      reader.XmlResolver = null;
      return (AuthenticationInfo) Serializer.Deserialize(reader);
     }
    } catch(Exception) {
     return null;
    }
   }

   public string ToXml() {
    StringBuilder builder = new StringBuilder();
    // The utf-8 declaration is written by hand and the writer's own is omitted, because a writer
    // over a StringBuilder would declare utf-16.
    builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

    XmlWriterSettings settings = new XmlWriterSettings() { Indent = true, Encoding = Encoding.UTF8, OmitXmlDeclaration = true };

    using(XmlWriter xmlWriter = XmlWriter.Create(builder, settings)) {
     Serializer.Serialize(xmlWriter, this);
    }
    return builder.ToString();
   }

   [XmlAttribute]
   public IdentityType AuthType {
    get;
    set;
   }

   [XmlAttribute]
   public Guid ObjectId {
    get;
    set;
   }

   [XmlElement("Claim")]
   public List<AuthClaim> Claims {
    get;
    set;
   }

   private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AuthenticationInfo));
  }
 }
