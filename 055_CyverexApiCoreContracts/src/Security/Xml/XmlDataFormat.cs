/*
 * Turns an object of type T into an opaque, URL-usable string and back, for OWIN's secure data
 * format. Protect serializes T to XML, encodes it as UTF-8, passes the bytes through the supplied
 * IDataProtector and writes them as base64url through Utils. Unprotect runs the same steps in
 * reverse order. The protector is the only per-instance state, so both directions must use a
 * protector built with the same purposes.
 */
using System;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataProtection;
using Cyverex.Graph.Common;

namespace Cyverex.Api.Core.Contracts.Security.Xml
{
    /// <summary>
    /// Serializes / deserializes a generic type
    /// </summary>
    /// <typeparam name="T">Object type to protect/unprotect</typeparam>
    public sealed class XmlDataFormat<T> : ISecureDataFormat<T> where T : class
    {
        /// <summary>
        /// One serializer exists per closed type T and is shared by every instance of
        /// XmlDataFormat&lt;T&gt;.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        private readonly IDataProtector _dataProtector;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlDataFormat{T}"/> class.
        /// </summary>
        /// <param name="dataProtector">data protector</param>
        public XmlDataFormat(IDataProtector dataProtector)
        {
            ExceptionHelper.CheckArgumentNotNull(dataProtector, "dataProtector");
            _dataProtector = dataProtector;
        }

        /// <summary>
        /// Serializes the data now.
        /// </summary>
        /// <param name="data">Principal we are serializing.</param>
        /// <returns>Serialized data</returns>
        public string Protect(T data)
        {
            ExceptionHelper.CheckArgumentNotNull(data, "data");

            var userDataBytes = Encoding.UTF8.GetBytes(Serialize(data));
            userDataBytes = _dataProtector.Protect(userDataBytes);
            return Utils.ToBase64Url(userDataBytes);
        }

        /// <summary>
        /// Deserialize the data.
        /// </summary>
        /// <param name="protectedText">data we are going deserialize.</param>
        /// <returns>Deserialized data</returns>
        public T Unprotect(string protectedText)
        {
            ExceptionHelper.CheckArgumentNotNull(protectedText, "protectedText");

            var userDataBytes = Utils.FromBase64Url(protectedText);
            // Errors from base64 decoding or from the protector are not caught here and reach the
            // caller; only XML failures become null.
            userDataBytes = _dataProtector.Unprotect(userDataBytes);
            string principalText = Encoding.UTF8.GetString(userDataBytes);
            return Deserialize(principalText);
        }

        private static string Serialize(T data)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            // Omitting the writer's declaration avoids the utf-16 one that a StringBuilder-backed
            // writer would emit, so the prepended utf-8 declaration matches the bytes Protect
            // produces.
            var settings = new XmlWriterSettings { Encoding = Encoding.UTF8, OmitXmlDeclaration = true };
            using (var writer = XmlWriter.Create(sb, settings))
            {
                Serializer.Serialize(writer, data);
            }
            return sb.ToString();
        }

        private static T Deserialize(string xml)
        {
            try
            {
                // DTDs are prohibited, so XML that carries one fails to load and, like any other
                // deserialization error, yields null.
                using (XmlReader reader = new XmlTextReader(new StringReader(xml)) { DtdProcessing = DtdProcessing.Prohibit })
                {
                    return (T)Serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
