/*
 * Alert connector that sets the object type cyverex.graph.teamsConnector. It stores mention
 * options, a required default team and channel, and an optional tenant, all through GetMember and
 * SetMember.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	[DisplayName(@"Teams Connector")]
	public partial class teamsConnector : alertConnector
	{
		public teamsConnector ()
		{
			this.SetObjectType(@"cyverex.graph.teamsConnector");
		}
		/// <summary>
		/// mentionChannel and mentionTeam are independent flags; both may be true at once, and
		/// nothing here gives one priority.
		/// </summary>
		public bool mentionChannel
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"mentionChannel");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"mentionChannel", member:value);
			}
		}
		public bool mentionTeam
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"mentionTeam");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"mentionTeam", member:value);
			}
		}
		/// <summary>
		/// mentionUsers stores plain strings, separate from the two flags and from the mention
		/// objects defined in this namespace.
		/// </summary>
		public string[] mentionUsers
		{
			get
			{
				return this.GetMember<string[]>(memberNameOrIndex:@"mentionUsers");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"mentionUsers", member:value);
			}
		}
		/// <summary>
		/// team and channel are the Required defaults; teamsNotificationChannel carries its own
		/// team and channel members, which are not marked Required.
		/// </summary>
		[Required]
		[DisplayName(@"Default team")]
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
		[Required]
		[DisplayName(@"Default channel")]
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
		[DisplayName(@"Tenant")]
		public string tenant
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"tenant");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"tenant", member:value);
			}
		}
	}
}
