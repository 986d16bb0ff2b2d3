/*
 * Extension method that turns any object into an XML string with DataContractSerializer.
 */
using System.Xml;
using System.Runtime.Serialization;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace Cyverex.PolicyManager.AccessCheck
{
    public static class SerializeHelper
    {
        public static string Serialize<T>(this T thisT)
        {
            // GetType makes a derived instance serialize as its runtime type; a null argument
            // throws NullReferenceException here.
            var xsSubmit = new DataContractSerializer(thisT.GetType());

            using (var sww = new StringWriter())
            {
                using (XmlTextWriter writer = new XmlTextWriter(sww))
                {
                    xsSubmit.WriteObject(writer, thisT);
                    return sww.ToString();
                }
            }
        }
    }
}
