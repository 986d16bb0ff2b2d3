/*
 * Mail notification channel that adds a from address and a recipient string array to
 * notificationChannel, both through GetMember and SetMember. Unlike the sender and recipients of
 * mailConnector, neither is marked Required, and the constructor sets no object type.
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
	public partial class mailNotificationChannel : notificationChannel
	{
		public string fromAddress
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"fromAddress");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"fromAddress", member:value);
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
		public mailNotificationChannel ()
		{
		}
	}
}
