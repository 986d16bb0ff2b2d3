/*
 * Declares the rule type enum, which is serialized as RuleType in the shared contract namespace
 * and has two members.
 */
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Security.AccessControl;
using System.DirectoryServices;
using System.Security.Principal;
using NLog;

namespace Cyverex.PolicyManager
{
	//===============================================
	[DataContract(Namespace = PmContract.XmlNamespace, Name = "RuleType")]
	public enum RuleTypeEnum
	{
		[EnumMember()]
		RetentionPolicy,
		[EnumMember()]
		SearchPolicy
	}

}
