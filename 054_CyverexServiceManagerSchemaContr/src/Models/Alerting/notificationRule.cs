/*
 * Notification rule built on queryObject. It holds a required severity and body, an optional
 * subject, the channels to send through, and flags for creating an alert and for dismissing alerts
 * with related rules. Every property goes through GetMember and SetMember by name, and
 * jobNotificationRule extends this class.
 */
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Contracts;
using System.Reflection;
using System.CodeDom;
using Microsoft.OData.ModelBuilder;
using Cyverex.ServiceManager.Schema.Contracts.Structures.Annotations;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Alerting
{
	public partial class notificationRule : queryObject
	{
		[Required]
		public severity severity
		{
			get
			{
				return this.GetMember<severity>(memberNameOrIndex:@"severity");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"severity", member:value);
			}
		}
		/// <summary>
		/// subject is optional while body is Required, so a rule can carry a body with no subject.
		/// </summary>
		public string subject
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"subject");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"subject", member:value);
			}
		}
		[Required]
		public string body
		{
			get
			{
				return this.GetMember<string>(memberNameOrIndex:@"body");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"body", member:value);
			}
		}
		/// <summary>
		/// channels holds notificationChannel objects directly, whereas each channel reaches its
		/// connector only through a softLink.
		/// </summary>
		public global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.notificationChannel[] channels
		{
			get
			{
				return this.GetMember<global::Cyverex.ServiceManager.Schema.Contracts.Models.Alerting.notificationChannel[]>(memberNameOrIndex:@"channels");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"channels", member:value);
			}
		}
		public bool createAlert
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"createAlert");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"createAlert", member:value);
			}
		}
		/// <summary>
		/// dismissAlertWithRelatedRules is only stored here; nothing in this class acts on it.
		/// </summary>
		public bool dismissAlertWithRelatedRules
		{
			get
			{
				return this.GetMember<bool>(memberNameOrIndex:@"dismissAlertWithRelatedRules");
			}
			set
			{
				this.SetMember(memberNameOrIndex:@"dismissAlertWithRelatedRules", member:value);
			}
		}
		public notificationRule ()
		{
		}
	}
}
