/*
 * Notification channel naming a team and a channel as plain strings stored through GetMember and
 * SetMember. It reaches its connector through the inherited softLink, and its constructor sets no
 * object type.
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
	public partial class teamsNotificationChannel : notificationChannel
	{
		public string team
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"team");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"team", member:value);
			}
		}
		public string channel
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"channel");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"channel", member:value);
			}
		}
		public teamsNotificationChannel ()
		{
		}
	}
}
