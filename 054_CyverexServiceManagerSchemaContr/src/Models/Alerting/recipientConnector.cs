/*
 * Alert connector with a sender and a recipient string array stored through GetMember and
 * SetMember. Unlike mailConnector and smtpConnector, neither member is Required and the
 * constructor does not call SetObjectType.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	public partial class recipientConnector : alertConnector
	{
		public string sender
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"sender");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"sender", member:value);
			}
		}
		public string[] recipients
		{
			get
			{
				return this.GetMember<string[]>(memberNameOrIndex:@"recipients");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"recipients", member:value);
			}
		}
		public recipientConnector ()
		{
		}
	}
}
