 /*
  * Implements OWIN's ISecureDataFormat for any XML-serializable class. Protect serializes the data
  * to UTF-8 XML, encrypts the bytes with the given IDataProtector and encodes the result as
  * base64url text, and Unprotect undoes these steps in reverse order. One XmlSerializer is shared
  * per closed generic type.
  */
 using Cyverex.Graph.Common;
 using Microsoft.Owin.Security;
 using Microsoft.Owin.Security.DataProtection;
 using Microsoft.Owin.Security.DataHandler.Encoder;
 using System;
 using System.Diagnostics.CodeAnalysis;
 using System.IO;
 using System.Security.Claims;
 using System.Security.Principal;
 using System.Text;
 using System.Xml;
 using System.Xml.Serialization;
 
 namespace Cyverex.Api.Core.Security.Xml {
  public sealed class XmlDataFormat<T> : ISecureDataFormat<T> where T : class {
   public XmlDataFormat(IDataProtector dataProtector) {
    ExceptionHelper.CheckArgumentNotNull(dataProtector, "dataProtector");
    _dataProtector = dataProtector;
   }

   public string Protect(T data) {
    ExceptionHelper.CheckArgumentNotNull(data, "data");
    byte[] serializedData = Encoding.UTF8.GetBytes(Serialize(data));
    serializedData = _dataProtector.Protect(serializedData);
    return Utils.ToBase64Url(serializedData);
   }

   public T Unprotect(string protectedText) {
    ExceptionHelper.CheckArgumentNotNull(protectedText, "protectedText");
    byte[] serializedData = Utils.FromBase64Url(protectedText);
    // Failures from decoding or unprotecting reach the caller; only XML parsing failures in
    // Deserialize become null.
    serializedData = _dataProtector.Unprotect(serializedData);
    string xmlData = Encoding.UTF8.GetString(serializedData);
    return Deserialize(xmlData);
   }

   private static string Serialize(T data) {
    StringBuilder builder = new StringBuilder();
    // As in AuthenticationInfo.ToXml, the utf-8 declaration is added by hand because a writer over
    // a StringBuilder would otherwise declare utf-16.
    builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
    XmlWriterSettings settings = new XmlWriterSettings() { Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
    using(XmlWriter writer = XmlWriter.Create(builder, settings)) {
     Serializer.Serialize(writer, data);
    }
    return builder.ToString();
   }

   private static T Deserialize(string xml) {
    try {
     using(XmlTextReader reader = new XmlTextReader(new StringReader(xml))) {
      // DTDs are prohibited and no resolver is used; malformed XML or a root of another type
      // returns null.
      reader.DtdProcessing = DtdProcessing.Prohibit;
      reader.XmlResolver = null;
      return (T) Serializer.Deserialize(reader);
     }
    } catch(Exception) {
     return null;
    }
   }

   private readonly IDataProtector _dataProtector;
   private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));
  }
 }
