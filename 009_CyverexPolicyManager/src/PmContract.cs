/*
 * Holds, as compile-time constants, the XML namespace shared by the service and data contracts and
 * a service address string.
 */
using System.ServiceModel;
using System.Xml.Serialization;
using System.Security.AccessControl;
using System.DirectoryServices;
using System.Security.Principal;
using NLog;

namespace Cyverex.PolicyManager
{
	public static class PmContract
	{
		public const string XmlNamespace = "http://Cyverex.PolicyManager";
		public const string ComServiceAddress = "http://Cyverex.PolicyManager/SrvComHost";

	}//PmContract
}//ns
